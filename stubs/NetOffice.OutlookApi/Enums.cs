// Stand-in for NetOffice's Outlook enums: only the values that the activities use.
namespace NetOffice.OutlookApi.Enums
{
    public enum OlDefaultFolders
    {
        olFolderInbox = 6
    }
}
