// Stand-in for the robot host's SDK (BR.Core): only what the activities use. The host creates an
// activity, sets its input properties, calls Execute and reads the properties marked [IsOut].
namespace BR.Core
{
    /// <summary>
    /// Base class of every activity that the host runs.
    /// </summary>
    public abstract class Activity
    {
        public abstract void Execute(int? optionID);
    }
}
