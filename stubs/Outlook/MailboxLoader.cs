// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): reads a mailbox
// data file (plain XML, see SampleMailbox.xml) into a new in-memory Outlook. An attribute or a
// plain child element names a property of the item and gives its value; "recipient",
// "attachment", "property", "organizer" and "recurrence" elements fill the parts of an item.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    internal static class MailboxLoader
    {
        public static Application Load(string path)
        {
            var root = XDocument.Load(path).Root;
            var application = new Application();
            var version = (string)root.Attribute("version");
            if (version != null)
                application.Version = version;
            var session = application.Session;
            var store = session.AddStore((string)root.Attribute("store"));

            var user = root.Element("user");
            if (user != null)
            {
                var entry = session.GetAddressEntry((string)user.Attribute("name"), (string)user.Attribute("address"),
                    (string)user.Attribute("type") ?? "SMTP", (string)user.Attribute("smtpAddress"));
                var recipient = new Recipient(session, null, entry.Name, (int)OlMailRecipientType.olOriginator);
                recipient.SetEntry(entry);
                session.CurrentUser = recipient;
            }
            foreach (var account in root.Elements("account"))
                session.Accounts.Add((string)account.Attribute("name"), (string)account.Attribute("smtpAddress"),
                    (OlAccountType)Enum.Parse(typeof(OlAccountType), (string)account.Attribute("type") ?? "olImap"));

            foreach (var folder in root.Elements("folder"))
                LoadFolder(store.GetRootFolder(), folder);

            application.Explorers.Add(session.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
            return application;
        }

        private static void LoadFolder(MAPIFolder parent, XElement element)
        {
            var name = (string)element.Attribute("name");
            var folder = parent.Folders.FindByName(name) ?? parent.Folders.Add(name);
            foreach (var child in element.Elements())
            {
                if (child.Name == "folder")
                {
                    LoadFolder(folder, child);
                    continue;
                }
                var type = child.Name == "contact" ? OlItemType.olContactItem : child.Name == "appointment" ? OlItemType.olAppointmentItem : OlItemType.olMailItem;
                var item = MailboxItem.Create(folder.Application, type);
                Fill(item, child);
                item.SaveInto(folder, (string)child.Attribute("entryId"));
            }
        }

        private static void Fill(MailboxItem item, XElement element)
        {
            foreach (var attribute in element.Attributes().Where(a => a.Name != "entryId"))
                SetProperty(item, attribute.Name.LocalName, attribute.Value);
            foreach (var child in element.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "recipient":
                        var recipients = (Recipients)item.GetType().GetProperty("Recipients").GetValue(item);
                        var recipient = recipients.Add((string)child.Attribute("name"));
                        recipient.Type = Convert.ToInt32(ParseValue(typeof(OlMailRecipientType), (string)child.Attribute("type") ?? "olTo"));
                        recipient.Resolve();
                        break;
                    case "attachment":
                        var data = child.Attribute("base64") != null ? Convert.FromBase64String((string)child.Attribute("base64"))
                            : System.Text.Encoding.UTF8.GetBytes(child.Value);
                        var fileName = (string)child.Attribute("fileName");
                        var attachment = new Attachment(item.Attachments, fileName, data)
                        {
                            DisplayName = (string)child.Attribute("displayName") ?? fileName,
                            Position = (int?)child.Attribute("position") ?? 0,
                            Type = (OlAttachmentType)ParseValue(typeof(OlAttachmentType), (string)child.Attribute("type") ?? "olByValue"),
                            ContentId = (string)child.Attribute("contentId")
                        };
                        item.Attachments.List.Add(attachment);
                        break;
                    case "property":
                        item.PropertyAccessor.SetProperty((string)child.Attribute("name"), child.Value);
                        break;
                    case "organizer":
                        var appointment = (AppointmentItem)item;
                        appointment.OrganizerEntry = item.Session.GetAddressEntry((string)child.Attribute("name"), (string)child.Attribute("address"));
                        appointment.Organizer = appointment.OrganizerEntry.Name;
                        break;
                    case "recurrence":
                        var pattern = ((AppointmentItem)item).GetRecurrencePattern();
                        foreach (var attribute in child.Attributes())
                            SetProperty(pattern, attribute.Name.LocalName, attribute.Value);
                        break;
                    default:
                        SetProperty(item, child.Name.LocalName, child.Value);
                        break;
                }
            }
        }

        private static void SetProperty(object target, string name, string text)
        {
            var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || property.GetSetMethod(true) == null)
                throw new FormatException("'" + name + "' is not a property that the mailbox file can set on " + target.GetType().Name + ".");
            var type = property.PropertyType == typeof(object) && name == "Importance" ? typeof(OlImportance) : property.PropertyType;
            property.SetValue(target, ParseValue(type, text));
        }

        private static object ParseValue(Type type, string text)
        {
            if (type.IsEnum)
                return char.IsDigit(text[0]) ? Enum.ToObject(type, int.Parse(text)) : Enum.Parse(type, text.Replace('|', ','));
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
            if (type == typeof(TimeZone))
                return null;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
