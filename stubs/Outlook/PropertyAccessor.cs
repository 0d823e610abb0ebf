// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): the property
// accessor, which reads MAPI properties by their schema names from the in-memory objects.
// Dates come back in UTC, as Outlook gives them; an unknown property throws.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    internal interface IPropertySource
    {
        object GetSchemaProperty(string name);
        void SetSchemaProperty(string name, object value);
    }

    public class PropertyAccessor
    {
        private readonly IPropertySource owner;

        internal PropertyAccessor(IPropertySource owner)
        {
            this.owner = owner;
        }

        public object Parent => owner;

        public object GetProperty(string SchemaName) => owner.GetSchemaProperty(SchemaName);

        public void SetProperty(string SchemaName, object Value) => owner.SetSchemaProperty(SchemaName, Value);

        public string BinaryToString(object Value) => Schema.BytesToHex((byte[])Value);
    }

    /// <summary>The schema names the objects answer, lower-cased, and hex helpers.</summary>
    internal static class Schema
    {
        private const string Tag = "http://schemas.microsoft.com/mapi/proptag/0x";
        private const string Named = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-c000-000000000046}/";

        public const string EntryId = Tag + "0fff0102";
        public const string LongTermEntryId = Tag + "66700102";
        public const string StoreEntryId = Tag + "0ffb0102";
        public const string MessageClass = Tag + "001a001e";
        public const string Subject = Tag + "0037001e";
        public const string Body = Tag + "1000001e";
        public const string DisplayName = Tag + "3001001e";
        public const string AddrType = Tag + "3002001e";
        public const string EmailAddress = Tag + "3003001e";
        public const string SmtpAddress = Tag + "39fe001e";
        public const string CreationTime = Tag + "30070040";
        public const string LastModificationTime = Tag + "30080040";
        public const string ClientSubmitTime = Tag + "00390040";
        public const string DeliveryTime = Tag + "0e060040";
        public const string Sensitivity = Tag + "00360003";
        public const string ExchangeSensitivity = "http://schemas.microsoft.com/exchange/sensitivity";
        public const string Importance = Tag + "00170003";
        public const string SenderName = Tag + "0c1a001e";
        public const string SenderEmailAddress = Tag + "0c1f001e";
        public const string SentRepresentingEntryId = Tag + "00410102";
        public const string InternetMessageId = Tag + "1035001e";
        public const string ConversationIndex = Tag + "00710102";
        public const string AttachContentId = Tag + "3712001e";
        public const string AttachLongFilename = Tag + "3707001e";
        public const string Access = Tag + "0ff40003";
        public const string AccessLevel = Tag + "0ff70003";
        public const string DtStart = "urn:schemas:calendar:dtstart";
        public const string DtEnd = "urn:schemas:calendar:dtend";
        public const string Location = "urn:schemas:calendar:location";
        public const string Keywords = "urn:schemas-microsoft-com:office:office#keywords";
        public const string HttpMailSubject = "urn:schemas:httpmail:subject";
        public const string HttpMailSenderName = "urn:schemas:httpmail:sendername";
        public const string HttpMailDateReceived = "urn:schemas:httpmail:datereceived";
        public const string HttpMailHtmlDescription = "urn:schemas:httpmail:htmldescription";
        public const string Email1Type = Named + "8082001e", Email1Address = Named + "8084001e", Email1EntryId = Named + "80850102";
        public const string Email2Type = Named + "8092001e", Email2Address = Named + "8094001e", Email2EntryId = Named + "80950102";
        public const string Email3Type = Named + "80a2001e", Email3Address = Named + "80a4001e", Email3EntryId = Named + "80a50102";
        public const string Duration = "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-c000-000000000046}/82130003";

        /// <summary>The name lower-cased, with the Unicode string type (001f) folded into 001e.</summary>
        public static string Key(string name)
        {
            var key = (name ?? "").Trim().ToLowerInvariant();
            return key.EndsWith("001f") ? key.Substring(0, key.Length - 1) + "e" : key;
        }

        public static object Extended(Dictionary<string, object> values, string name)
        {
            object value;
            if (values.TryGetValue(name, out value))
                return value;
            throw new COMException("The property \"" + name + "\" is unknown or cannot be found.");
        }

        public static object Utc(DateTime value) => value.Year > 3000 ? (object)null : value.ToUniversalTime();

        public static string BytesToHex(byte[] bytes) => bytes == null ? null : BitConverter.ToString(bytes).Replace("-", "");

        public static byte[] HexToBytes(string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return null;
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }

    //-------------------------------------------------------------------------
    // Item (user) properties

    public class ItemProperties : OlCollection<ItemProperty>
    {
        internal ItemProperties(object item) : base(item)
        {
        }

        /// <summary>Null when the item has no property of that name.</summary>
        public new ItemProperty this[object Index]
        {
            get
            {
                if (Index is string)
                    return FindByName((string)Index);
                return base[Index];
            }
        }

        internal override ItemProperty FindByName(string name)
        {
            return List.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds a user property, or returns the existing one of that name.</summary>
        public ItemProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            // The AddToFolderFields and DisplayFormat arguments are never read in this stub,
            // whereas Outlook uses them to add the property to the folder's fields and to set how
            // its value is displayed.
            var property = FindByName(Name);
            if (property == null)
            {
                property = new ItemProperty(this, Name, Type);
                List.Add(property);
            }
            return property;
        }
    }

    public class ItemProperty
    {
        private readonly ItemProperties owner;

        internal ItemProperty(ItemProperties owner, string name, OlUserPropertyType type)
        {
            this.owner = owner;
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public OlUserPropertyType Type { get; }
        public object Value { get; set; }

        /// <summary>Removes the property from its item.</summary>
        public void Delete() => owner.List.Remove(this);
    }

    //-------------------------------------------------------------------------
    // Attachments

    public class Attachments : OlCollection<Attachment>
    {
        internal Attachments(object item) : base(item)
        {
        }

        /// <summary>Attaches a file (Source is its path) or, for the host, a byte array; Position above 0 places it in the body.</summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            var path = Source as string;
            var data = path != null ? System.IO.File.ReadAllBytes(path) : (byte[])Source;
            var fileName = path != null ? System.IO.Path.GetFileName(path) : (DisplayName as string ?? "attachment");
            var attachment = new Attachment(this, fileName, data)
            {
                DisplayName = DisplayName as string ?? fileName,
                Type = Type == null || Type == System.Type.Missing ? OlAttachmentType.olByValue : (OlAttachmentType)Convert.ToInt32(Type),
                Position = Position == null || Position == System.Type.Missing ? 0 : Convert.ToInt32(Position)
            };
            List.Add(attachment);
            return attachment;
        }
    }

    public class Attachment : IPropertySource
    {
        private readonly Attachments owner;
        private readonly string fileName;
        private readonly Dictionary<string, object> extended = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal Attachment(Attachments owner, string fileName, byte[] data)
        {
            this.owner = owner;
            this.fileName = fileName;
            Data = data ?? new byte[0];
        }

        internal byte[] Data { get; }
        internal string FileNameOrNull => fileName;

        /// <summary>The content id of an image embedded in an HTML body (PR_ATTACH_CONTENT_ID).</summary>
        internal string ContentId { get; set; }

        public object Parent => owner.Parent;
        public string DisplayName { get; set; }
        public int Position { get; set; }
        public OlAttachmentType Type { get; set; }
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(this);

        /// <summary>Throws for an OLE object, which has no file name.</summary>
        public string FileName
        {
            get
            {
                if (Type == OlAttachmentType.olOLE)
                    throw new COMException("Outlook cannot perform this action on this type of attachment.");
                return fileName;
            }
        }

        public void SaveAsFile(string Path) => System.IO.File.WriteAllBytes(Path, Data);

        public void Delete() => owner.List.Remove(this);

        object IPropertySource.GetSchemaProperty(string name)
        {
            switch (Schema.Key(name))
            {
                case Schema.AttachContentId:
                    if (ContentId != null)
                        return ContentId;
                    break;
                case Schema.AttachLongFilename: return fileName;
                case Schema.DisplayName: return DisplayName;
            }
            return Schema.Extended(extended, name);
        }

        void IPropertySource.SetSchemaProperty(string name, object value)
        {
            if (Schema.Key(name) == Schema.AttachContentId)
                ContentId = value as string;
            else
                extended[name] = value;
        }
    }
}
