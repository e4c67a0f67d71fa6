/*
 * Runs the Outlook activities against a JSON profile file and checks their outputs and errors. The
 * constructor copies sample-profile.json over a fresh temporary file and points OUTLOOK_PROFILE at
 * it. Because xUnit creates a new instance for each test, every test starts from the same data and
 * can rewrite its own copy. Run builds an activity from "Name=value" assignments through
 * Host.Create and executes it. Subjects adds a null-Error check and returns the mail subjects in
 * order, so expected arrays depend on the sample data's order.
 */
using System.Text.RegularExpressions;
using Activities.OutlookCommunity;
using BR.Core;
using Example;
using Xunit;

// The tests set environment variables that the activities read, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Activities.Tests
{
    public class OutlookTests
    {
        /// <summary>
        /// DASL condition for unread items, passed as a user filter to show the item-type
        /// restriction still applies after it.
        /// </summary>
        private const string Unread = "\"urn:schemas:httpmail:read\" = 0";
        /// <summary>
        /// Expected folder list of the support account, in order; reused wherever only that store
        /// should be visible.
        /// </summary>
        private static readonly string[] SupportFolders = { "support@company.example", "Входящие", "Архив" };
        /// <summary>
        /// GetTempFileName already creates an empty file, which the constructor then overwrites.
        /// </summary>
        private readonly string profile = System.IO.Path.GetTempFileName();

        public OutlookTests()
        {
            // The overwrite flag is required because the temporary file already exists.
            File.Copy("sample-profile.json", profile, true);
            Environment.SetEnvironmentVariable("OUTLOOK_PROFILE", profile);
        }

        /// <summary>
        /// Creates and runs the activity as the example does.
        /// </summary>
        internal static T Run<T>(params string[] assignments) where T : Activity
        {
            var activity = (T)Host.Create(typeof(T).Name, assignments);
            activity.Execute(null);
            return activity;
        }

        private static string[] Subjects(params string[] assignments)
        {
            var activity = Run<GetOutlookMails>(assignments);
            // Checked before reading Mails, which stays null when the activity fails.
            Assert.Null(activity.Error);
            return activity.Mails.Select(mail => mail.Subject).ToArray();
        }

        [Fact]
        public void GetOutlookMails_with_the_default_filter_finds_the_unread_mails_of_the_Inbox()
        {
            Assert.Equal(new[] { "SAMPLE DAY: итоги месяца", "Отчёт за ноябрь" }, Subjects());
        }

        [Fact]
        public void GetOutlookAccounts_lists_accounts_then_stores_without_repeats_ignoring_case()
        {
            var activity = Run<GetOutlookAccounts>();

            Assert.Null(activity.Error);
            Assert.Equal(new[] { "ivanov@company.example", "Helpdesk", "support@company.example" }, activity.Accounts);
        }

        [Fact]
        public void GetOutlookFolders_lists_every_folder_of_each_account()
        {
            var activity = Run<GetOutlookFolders>();

            Assert.Null(activity.Error);
            // Each account name comes before its folders; this first name differs in case from the
            // GetOutlookAccounts result for the same account.
            Assert.Equal(new[] { "Ivanov@Company.example", "Входящие", "Проекты", "Отправленные" }.Concat(SupportFolders), activity.MailFolders);
        }

        [Fact]
        public void Only_unread_restricts_the_empty_or_user_filter()
        {
            Assert.Equal(new[] { "SAMPLE DAY: итоги месяца", "Отчёт за ноябрь" }, Subjects("Filter="));
            Assert.Equal(new[] { "Обед в пятницу" }, Subjects("Filter=\"urn:schemas:httpmail:subject\" LIKE '%ОБЕД%'", "OnlyUnread=false"));
            // Without OnlyUnread=false the default unread restriction is combined with the filter
            // and removes the matching mail.
            Assert.Empty(Subjects("Filter=\"urn:schemas:httpmail:subject\" LIKE '%ОБЕД%'"));
        }

        [Fact]
        public void Oldest_first_reverses_the_order()
        {
            Assert.Equal(new[] { "Обед в пятницу", "Отчёт за ноябрь", "SAMPLE DAY: итоги месяца" }, Subjects("Filter=", "OnlyUnread=false", "SortNewestFirst=false"));
        }

        [Fact]
        public void Items_other_than_IPM_Note_are_dropped_after_a_user_filter()
        {
            Assert.Equal(new[] { "SAMPLE DAY: итоги месяца", "Отчёт за ноябрь" }, Subjects("Filter=" + Unread, "OnlyUnread=false"));
        }

        [Fact]
        public void Marked_mails_stay_read_in_the_next_run()
        {
            // The first run marks both unread mails. The second run reads the same profile file
            // and finds none, so the marking must be written back to the file.
            Assert.Equal(2, Subjects("Filter=", "MarkAsRead=true").Length);
            Assert.Empty(Subjects("Filter=", "MarkAsRead=true"));
        }

        [Fact]
        public void The_folder_is_searched_in_matching_accounts_else_the_default_inbox_is_used()
        {
            Assert.Equal(new[] { "Заявка закрыта" }, Subjects("Filter=", "OnlyUnread=false", "Account=Helpdesk", "Folder=архив"));
            // An unknown folder falls back to the default Inbox, where the unread restriction
            // leaves the two Inbox mails.
            Assert.Equal(new[] { "SAMPLE DAY: итоги месяца", "Отчёт за ноябрь" }, Subjects("Filter=", "Account=Helpdesk", "Folder=Нет такой"));
        }

        [Theory]
        [InlineData("служба")]
        [InlineData("HELPDESK")]
        [InlineData("support@company")]
        public void Account_matches_user_name_display_name_or_address(string account)
        {
            Assert.Equal(SupportFolders, Run<GetOutlookFolders>("Account=" + account).MailFolders);
        }

        [Fact]
        public void A_closed_store_is_skipped()
        {
            // A count of 1 makes Replace close only the first open store, leaving the support
            // store open.
            File.WriteAllText(profile, new Regex("\"IsOpen\": true").Replace(File.ReadAllText(profile), "\"IsOpen\": false", 1));

            var activity = Run<GetOutlookFolders>();

            Assert.Null(activity.Error);
            Assert.Equal(SupportFolders, activity.MailFolders);
        }

        [Fact]
        public void Failures_land_in_Error()
        {
            // The property is not in DASL quoting, so this filter is rejected and the failure is
            // reported through Error.
            var filter = Run<GetOutlookMails>("Filter=subject = 'x'");
            Assert.StartsWith("Ошибка: ", filter.Error);
            Assert.Null(filter.Mails);

            // The profile path now names a file that does not exist, so every activity fails to
            // load it.
            Environment.SetEnvironmentVariable("OUTLOOK_PROFILE", profile + ".missing");
            Assert.StartsWith("Ошибка: ", Run<GetOutlookMails>().Error);
            Assert.StartsWith("Ошибка: ", Run<GetOutlookAccounts>().Error);
            var folders = Run<GetOutlookFolders>();
            Assert.StartsWith("Ошибка: ", folders.Error);
            // After the failure, MailFolders is an empty list rather than null, unlike Mails
            // above.
            Assert.Empty(folders.MailFolders);
        }
    }
}
