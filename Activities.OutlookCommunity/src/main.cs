/*
 * Three activities read from the locally installed Outlook through NetOffice and return their
 * results in output properties, with problems collected in an Error string rather than thrown.
 * GetOutlookMails picks a folder by account and folder name, narrows its items with a combined
 * DASL restriction, sorts them by received time, keeps the plain mail items and can mark them
 * read. GetOutlookAccounts lists account display names and store root-folder names without
 * case-insensitive duplicates. GetOutlookFolders walks the delivery store of each matching account
 * and lists every folder name it reaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BR.Core;
using BR.Core.Attributes;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;

namespace Activities.OutlookCommunity
{

    [ScreenName("Получить письма Outlook с фильтрами")]
    [Representation("Поиск писем в Outlook по заданным критериям")]
    [Description("Ищет и возвращает электронные письма из Microsoft Outlook по указанным параметрам.\n\n" +
                "Особенности:\n" +
                "• Выбор почтового аккаунта и папки\n" +
                "• Фильтрация по статусу прочтения\n" +
                "• Расширенный поиск через DASL-запросы\n" +
                "• Сортировка по дате получения (новые/старые сверху)\n" +
                "• Опция пометки прочитанными\n" +
                "• Подробное логирование ошибок")]
    [Path("Custom activities.Outlook")]
    [Image(typeof(GetOutlookMails), "Activities.OutlookCommunity.Icon.png")]
    public class GetOutlookMails : Activity
    {
        [ScreenName("Почтовый аккаунт:")]
        [Description("Адрес электронной почты аккаунта (например: user@company.com), либо account.UserName, либо account.DisplayName"+ "\n" +"Если оставить пустым, будет использован первый доступный аккаунт")]
        public String Account { get; set; }

        [ScreenName("Целевая папка:")]
        [Description("Название папки для поиска (например: \"Входящие\", \"Отправленные\")" + "\n" + "По умолчанию: Входящие")]
        public String Folder { get; set; }

        [ScreenName("Только непрочитанные:")]
        [Description("☑ Да - искать только непрочитанные письма" + "\n" + "☐ Нет - включать все письма")]
        public bool OnlyUnread { get; set; } = true;
        
        [ScreenName("Пометить прочитанными:")]
        [Description("☑ Да - автоматически пометить найденные письма как прочитанные" + "\n" + "☐ Нет - оставить статус прочтения без изменений" + "\n" + "Внимание: Это действие необратимо!")]
        public bool MarkAsRead { get; set; } = false;

        [ScreenName("Фильтр DASL:")]
        [Description("Расширенный фильтр поиска в формате DASL"+ "\n\n" + 
                "Примеры:" + "\n" + 
                "• По теме: \"urn:schemas:httpmail:subject\" LIKE '%Важно%'" + "\n" + 
                "• По отправителю: \"urn:schemas:httpmail:fromemail\" = 'support@company.com'" + "\n" + 
                "• По дате: \"urn:schemas:httpmail:datereceived\" > '2024-01-01'" + "\n" +
                "• По типу элемента (только письма): \"http://schemas.microsoft.com/mapi/proptag/0x001A001F\" = 'IPM.Note'" + "\n" +
                "Если нужно найти все письма, тогда оставьте поле фильтров пустым.")]
        public String Filter { get; set; } = "";

        [ScreenName("Сначала новые:")]
        [Description("☑ Да - сортировка по убыванию даты (новые письма в начале)"+"\n"+"☐ Нет - сортировка по возрастанию даты (старые письма в начале)")]
        public bool SortNewestFirst { get; set; } = true;
        
        [ScreenName("Результат поиска:")]
        [Description("Список найденных писем в формате MailItem")]
        [IsOut]
        public required List<MailItem> Mails { get; set; }

        [ScreenName("Ошибка:")]
        [Description("Детали ошибки при получении данных")]
        [IsOut]
        public String Error { get; set; }

        /// <summary>
        /// Error is appended to with +=, so messages from several failing items pile up in one
        /// string.
        /// </summary>
        public override void Execute(int? optionID)
        {
            try
            {
                var outlook = new Application();
                var folderToSearch = GetTargetFolder(outlook);
                
                if (folderToSearch == null)
                {
                    Error += "Папка не найдена";
                    return;
                }
                
                var combinedFilter = BuildCombinedFilter();
                // Restrict returns a filtered collection, and sorting that collection before it is
                // enumerated controls the order of Mails.
                var items = folderToSearch.Items.Restrict(combinedFilter);
                
                // Outlook's Items.Sort takes the property name in square brackets; the second
                // argument true means descending, i.e. newest first.
                const string sortProperty = "[ReceivedTime]";

                if (SortNewestFirst)
                {
                    items.Sort(sortProperty, true);
                }
                else
                {
                    items.Sort(sortProperty, false);
                }
                
                Mails = new List<MailItem>();
                Mails = ProcessMailItems(items);
                
                if (MarkAsRead)
                    MarkEmailsAsRead(Mails);
            }
            catch (Exception ex)
            {
                Error += "Ошибка: " + ex.Message;
            }
        }

        private MAPIFolder GetTargetFolder(Application outlook)
        {
            // Accounts are visited in session order, and the first account whose delivery store
            // contains the named folder wins.
            foreach (Account account in outlook.Session.Accounts)
            {
                // An account is skipped only when an Account value is given and none of its three
                // names contains that value.
                if (!string.IsNullOrEmpty(Account) && !account.UserName.Contains(Account, StringComparison.OrdinalIgnoreCase) &&
                    !account.DisplayName.Contains(Account, StringComparison.OrdinalIgnoreCase) &&
                    !account.SmtpAddress.Contains(Account, StringComparison.OrdinalIgnoreCase))
                    continue;
                    
                Store store = account.DeliveryStore;
                if (store == null) continue;
                
                MAPIFolder rootFolder = store.GetRootFolder();
                MAPIFolder targetFolder = FindFolderRecursive(rootFolder, Folder);
                
                if (targetFolder != null)
                    return targetFolder;
            }
            // Reached when no account matched or no store held a folder of that name, including
            // when Folder is null or empty, since Equals with null never matches.
            return outlook.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
        }
        
        /// <summary>
        /// Depth-first pre-order search: each child is compared before its own subtree is searched,
        /// and the parent itself is never compared, so a store root cannot be returned.
        /// </summary>
        private MAPIFolder FindFolderRecursive(MAPIFolder parent, string folderName)
        {
            foreach (MAPIFolder folder in parent.Folders)
            {
                if (folder.Name.Equals(folderName, StringComparison.OrdinalIgnoreCase))
                    return folder;
                    
                MAPIFolder subFolder = FindFolderRecursive(folder, folderName);
                if (subFolder != null)
                    return subFolder;
            }
            return null;
        }

        /// <summary>
        /// The list always ends up with one or two clauses: the user filter or the default
        /// message-class clause, plus the unread clause when OnlyUnread is set. Example: an empty
        /// Filter with OnlyUnread true yields the message-class clause, then " AND ", then the read
        /// = 0 clause.
        /// </summary>
        private string BuildCombinedFilter()
        {
            var filters = new List<string>();
            
            if (!string.IsNullOrEmpty(Filter))
                filters.Add(Filter);
            else
            {
                // Только письма
                filters.Add("@SQL=\"http://schemas.microsoft.com/mapi/proptag/0x001A001F\" = 'IPM.Note'");
            }
                
            if (OnlyUnread)
                filters.Add("\"urn:schemas:httpmail:read\" = 0");
                
            return filters.Count switch
            {
                0 => "",
                1 => filters[0],
                _ => string.Join(" AND ", filters)
            };
        }
        
        private List<MailItem> ProcessMailItems(_Items items)
        {
            var mailList = new List<MailItem>();
            
            // OfType drops items that are not MailItem, such as meeting requests exposed as other
            // item types, before the class check runs.
            foreach (MailItem item in items.OfType<MailItem>())
            {
                try
                {
                    // Only the exact class 'IPM.Note' is kept, so derived classes such as
                    // 'IPM.Note.SMIME' are skipped even if the user filter let them through.
                    if (item.MessageClass != "IPM.Note")
                        continue;
                    mailList.Add(item);
                }
                catch (Exception ex)
                {
                    // A failure on one item is recorded and the loop moves on, so the result still
                    // contains the items that passed.
                    Error+="Ошибка обработки письма: " + ex.Message ;
                }
            }
            
            return mailList;
        }
        
        private void MarkEmailsAsRead(List<MailItem> mails)
        {
            foreach (var mail in mails)
            {
                try
                {
                    // Items already read are left untouched and not saved.
                    if (mail.UnRead)
                    {
                        mail.UnRead = false;
                        mail.Save();
                    }
                }
                catch (Exception ex)
                {
                    Error+="Ошибка пометки письма прочитанным: " + ex.Message ;
                }
            }
        }
    }


    [ScreenName("Получение учетных записей Outlook")]
    [Representation("Возвращает список всех почтовых ящиков Outlook")]
    [Description("Получает полный список доступных почтовых ящиков из Microsoft Outlook" +"\n\n"+
                "Как работает:"+"\n"+
                "1. Собирает основные учетные записи (добавленные через настройки Outlook)"+"\n"+
                "2. Добавляет дополнительные хранилища - только корневой каталог (PST-файлы, общие ящики Exchange)"+"\n"+
                "3. Автоматически удаляет дубликаты имен"+"\n"+
                "4. Возвращает уникальные имена ящиков в едином списке"+"\n\n")]
    [Path("Custom activities.Outlook")]
    [Image(typeof(GetOutlookAccounts), "Activities.OutlookCommunity.Icon.png")]
    public class GetOutlookAccounts : Activity
    {
        [ScreenName("Список аккаунтов")]
        [Description("Результирующий список из account.UserName учетных записей")]
        [IsOut]
        public required List<string> Accounts { get; set; }

        [ScreenName("Ошибка:")]
        [Description("Детали ошибки при получении данных")]
        [IsOut]
        public String Error { get; set; }

        /// <summary>
        /// Unlike the other activities, Error is assigned with =, so it holds only the last caught
        /// message.
        /// </summary>
        public override void Execute(int? optionID)
        {
            try
            {
                Accounts = new List<string>();
                using var outlook = new Application();
                var ns = outlook.GetNamespace("MAPI");
                
                // Each Account wrapper is disposed right after its display name is read.
                foreach (Account account in ns.Accounts)
                {
                    using (account)
                    {
                        Accounts.Add(account.DisplayName);
                    }
                }
                // Store root-folder names are added after the account names, so for a store that
                // duplicates an account the account's spelling comes first.
                foreach (Store store in ns.Stores)
                {
                    using (store)
                    {
                        var rootFolder = store.GetRootFolder();
                        Accounts.Add(rootFolder.Name);
                        rootFolder?.Dispose();
                    }
                }
                
                // Удаление дубликатов без учета регистра
                Accounts = Accounts
                    .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();
            }
            catch (Exception ex)
            {
                Error = "Ошибка: " + ex.Message;
            }
        }
    }
    
    
    [ScreenName("Получить каталоги Outlook")]
    [Representation("Получить каталоги Outlook")]
    [Description("Получить каталоги Outlook")]
    [Path("Custom activities.Outlook")]
    [Image(typeof(GetOutlookFolders), "Activities.OutlookCommunity.Icon.png")]
    public class GetOutlookFolders : Activity
    {
        [ScreenName("Почтовый аккаунт:")]
        [Description("Адрес электронной почты аккаунта (например: user@company.com), либо account.UserName, либо account.DisplayName"+ "\n" +"Если оставить пустым, будет использован первый доступный аккаунт")]
        public String Account { get; set; }

        [ScreenName("Каталоги:")]
        [Description("Список найденных каталогов")]
        [IsOut]
        public required List<string> MailFolders { get; set; }

        [ScreenName("Ошибка:")]
        [Description("Детали ошибки при получении данных")]
        [IsOut]
        public String Error { get; set; }

        public override void Execute(int? optionID)
        {
            // Reset before the try, so a failure still leaves an empty list rather than an earlier
            // run's results.
            MailFolders = new List<string>();
            
            try
            {
                using var outlook = new Application();
                ProcessAccounts(outlook.Session.Accounts);
            }
            catch (Exception ex)
            {
                Error += "Ошибка: " + ex.Message;
            }
        }

        private void ProcessAccounts(Accounts accounts)
        {
            foreach (Account account in accounts)
            {
                if (!ShouldProcessAccount(account))
                    continue;

                ProcessAccountStores(account);
            }
        }

        /// <summary>
        /// An empty Account matches every account, so all delivery stores are listed rather than
        /// just one.
        /// </summary>
        private bool ShouldProcessAccount(Account account)
        {
            if (string.IsNullOrEmpty(Account))
                return true;

            return account.DisplayName.Contains(Account, StringComparison.OrdinalIgnoreCase) ||
                   account.UserName.Contains(Account, StringComparison.OrdinalIgnoreCase) ||
                   account.SmtpAddress.Contains(Account, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The catch is per account, so one failing store does not stop the remaining accounts from
        /// being listed.
        /// </summary>
        private void ProcessAccountStores(Account account)
        {
            try
            {
                var store = account.DeliveryStore;
                // Closed stores are skipped without adding anything or reporting an error.
                if (store.IsOpen)
                {
                    var rootFolder = store.GetRootFolder();
                    ProcessFolderRecursive(rootFolder, rootFolder.Name);
                }
            }
            catch (Exception ex)
            {
                Error+=$"Ошибка обработки аккаунта {account.DisplayName}: {ex.Message}\n";
            }
        }

        /// <summary>
        /// Each entry is the folder's own name, not a path, added in depth-first pre-order starting
        /// with the root's name. An exception inside a folder stops the rest of that folder's
        /// children, while its parent keeps going with its next sibling.
        /// </summary>
        private void ProcessFolderRecursive(MAPIFolder folder, string currentPath)
        {
            try
            {
                MailFolders.Add(currentPath);

                foreach (MAPIFolder subFolder in folder.Folders)
                {
                    ProcessFolderRecursive(subFolder, subFolder.Name);
                }
            }
            catch (Exception ex)
            {
                Error+=$"Ошибка обработки папки {currentPath}: {ex.Message}\n";
            }
        }
    }

}
