// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): mail, contact and
// appointment items held in memory. Properties keep what is set; Save, Delete, Move and Copy act
// on the folders of the store and raise the folders' item events; "no date" is 4501-01-01.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>What the item kinds share: identity, folder, store operations and events.</summary>
    public abstract class MailboxItem : IPropertySource
    {
        internal static readonly DateTime NoDate = new DateTime(4501, 1, 1);

        private Dictionary<string, object> values = new Dictionary<string, object>();
        private Dictionary<string, object> extended = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private string entryId;

        internal MailboxItem(Application application, string messageClass)
        {
            Application = application;
            MessageClass = messageClass;
            Attachments = new Attachments(this);
            ItemProperties = new ItemProperties(this);
            CreationTime = LastModificationTime = NoDate;
            Importance = OlImportance.olImportanceNormal;
        }

        internal static MailboxItem Create(Application application, OlItemType type)
        {
            switch (type)
            {
                case OlItemType.olMailItem: return new MailItem(application);
                case OlItemType.olContactItem: return new ContactItem(application);
                case OlItemType.olAppointmentItem: return new AppointmentItem(application);
            }
            // Outlook can also create tasks, notes, posts and other kinds, but this stub throws
            // for any type other than mail, contact and appointment.
            throw new COMException("Items of type " + type + " are not held by this Outlook.");
        }

        internal static OlItemType ItemTypeOf(string messageClass)
        {
            // Any class that starts with neither IPM.Contact nor IPM.Appointment, IPM.Task for
            // one, becomes a mail item here, whereas Outlook creates the matching kind.
            return messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) ? OlItemType.olContactItem
                : messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) ? OlItemType.olAppointmentItem : OlItemType.olMailItem;
        }

        /// <summary>The folder holding the item (for an unsaved item, the folder it will be saved into).</summary>
        internal MAPIFolder Folder { get; set; }
        internal bool IsStored => entryId != null && Folder != null && Folder.Store.Index.ContainsKey(entryId);

        protected T Get<T>(T defaultValue = default(T), [CallerMemberName] string name = null)
        {
            object value;
            return values.TryGetValue(name, out value) ? (T)value : defaultValue;
        }

        protected string Text([CallerMemberName] string name = null) => Get("", name) ?? "";

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            values[name] = value;
            Saved = false;
            PropertyChange?.Invoke(name);
        }

        public Application Application { get; }
        public NameSpace Session => Application.Session;
        public object Parent => Folder;

        /// <summary>Empty until the item is saved the first time.</summary>
        public string EntryID => entryId ?? "";
        public string MessageClass { get => Text(); set => Set(value); }
        public DateTime CreationTime { get; internal set; }
        public DateTime LastModificationTime { get; internal set; }
        public bool Saved { get; private set; }
        public string Subject { get => Text(); set => Set(value); }
        public string Body { get => Text(); set => Set(value); }
        public string Categories { get => Text(); set => Set(value); }
        public OlSensitivity Sensitivity { get => Get<OlSensitivity>(); set => Set(value); }

        /// <summary>An OlImportance; also takes the plain number, as Outlook does when it is set by name.</summary>
        public object Importance
        {
            get => Get<OlImportance>();
            set => Set((OlImportance)Convert.ToInt32(value));
        }

        public Attachments Attachments { get; private set; }
        public ItemProperties ItemProperties { get; private set; }
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(this);
        /// <summary>
        /// Outlook returns the inspector already open for the item, but this stub builds a new,
        /// unregistered inspector on every read.
        /// </summary>
        public Inspector GetInspector => new Inspector(Application, this);

        /// <summary>
        /// Each call opens another inspector for the same item, where Outlook brings the existing
        /// window forward, and Modal is ignored.
        /// </summary>
        public void Display(object Modal = null) => Application.Inspectors.Add(this);

        /// <summary>
        /// Stores the item in its folder (resolving its recipients): the first Save gives it an
        /// entry id and raises ItemAdd, later ones ItemChange.
        /// </summary>
        public void Save()
        {
            var cancel = false;
            Write?.Invoke(ref cancel);
            if (cancel)
                return;
            // Outlook saves an item that has no folder into the default folder of its kind, such
            // as Drafts for mail, but this stub throws instead.
            if (Folder == null)
                throw new COMException("The item has no folder to be saved into.");
            LastModificationTime = DateTime.Now;
            OnSave();
            if (!IsStored)
            {
                CreationTime = LastModificationTime;
                Attach(Folder, null, true);
            }
            else
                Folder.Items.RaiseItemChange(this);
            Saved = true;
        }

        /// <summary>Moves the item to Deleted Items, or removes it for good when it is there already.</summary>
        public void Delete()
        {
            var cancel = false;
            BeforeDelete?.Invoke(this, ref cancel);
            if (cancel || !IsStored)
                return;
            var deleted = Folder.Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            // A permanent delete from Deleted Items raises no BeforeItemMove here, whereas Outlook
            // raises that event with a null MoveTo.
            if (Folder == deleted)
                Detach();
            else
                Move(deleted);
        }

        /// <summary>Moves the item to another folder (BeforeItemMove may cancel); the entry id stays within a store.</summary>
        public object Move(MAPIFolder DestFldr)
        {
            if (!IsStored)
            {
                Folder = DestFldr;
                return this;
            }
            if (!Folder.RaiseBeforeItemMove(this, DestFldr))
                throw new COMException("The move was cancelled.");
            var sameStore = Folder.Store == DestFldr.Store;
            Detach();
            Attach(DestFldr, sameStore ? entryId : null, true);
            return this;
        }

        /// <summary>A saved copy of the item in the same folder, with a new entry id.</summary>
        public object Copy()
        {
            var copy = (MailboxItem)MemberwiseClone();
            copy.values = new Dictionary<string, object>(values);
            copy.extended = new Dictionary<string, object>(extended, StringComparer.OrdinalIgnoreCase);
            copy.entryId = null;
            copy.PropertyChange = null;
            copy.Write = null;
            copy.BeforeDelete = null;
            copy.Attachments = new Attachments(copy);
            foreach (var a in Attachments.List)
                copy.Attachments.List.Add(new Attachment(copy.Attachments, a.FileNameOrNull, a.Data) { DisplayName = a.DisplayName, Position = a.Position, Type = a.Type, ContentId = a.ContentId });
            copy.ItemProperties = new ItemProperties(copy);
            foreach (var p in ItemProperties.List)
                copy.ItemProperties.Add(p.Name, p.Type).Value = p.Value;
            CopyParts(copy);
            if (Folder != null && IsStored)
                copy.Attach(Folder, null, true);
            return copy;
        }

        protected virtual void CopyParts(MailboxItem copy)
        {
        }

        protected virtual void OnSave()
        {
        }

        /// <summary>Puts the item into the folder's items and the store's index (with the given or a new entry id).</summary>
        internal void Attach(MAPIFolder folder, string id, bool raise)
        {
            Folder = folder;
            entryId = id ?? entryId ?? folder.Store.NewEntryId();
            folder.Store.Index[entryId] = this;
            folder.Items.List.Add(this);
            Saved = true;
            if (raise)
                folder.Items.RaiseItemAdd(this);
        }

        private void Detach()
        {
            Folder.Items.List.Remove(this);
            Folder.Store.Index.Remove(entryId);
            Folder.Items.RaiseItemRemove();
        }

        /// <summary>Saves the item into a folder with its times as they are (the mailbox file, delivered mail).</summary>
        internal void SaveInto(MAPIFolder folder, string id = null)
        {
            if (CreationTime.Year > 3000)
                CreationTime = DateTime.Now;
            if (LastModificationTime.Year > 3000)
                LastModificationTime = CreationTime;
            OnSave();
            Attach(folder, id, true);
        }

        public event ItemEvents_10_PropertyChangeEventHandler PropertyChange;
        public event ItemEvents_10_WriteEventHandler Write;
        public event ItemEvents_10_BeforeDeleteEventHandler BeforeDelete;

        //---------------------------------------------------------------------
        // Schema properties

        object IPropertySource.GetSchemaProperty(string name)
        {
            var value = GetSchemaProperty(Schema.Key(name));
            return value ?? Schema.Extended(extended, name);
        }

        void IPropertySource.SetSchemaProperty(string name, object value) => extended[name] = value;

        /// <summary>The value of a known schema property (key from Schema.Key), or null.</summary>
        internal virtual object GetSchemaProperty(string key)
        {
            switch (key)
            {
                case Schema.EntryId:
                case Schema.LongTermEntryId: return Schema.HexToBytes(entryId);
                case Schema.StoreEntryId: return Folder == null ? null : Schema.HexToBytes(Folder.StoreID);
                case Schema.MessageClass: return MessageClass;
                case Schema.Subject:
                case Schema.HttpMailSubject: return Subject;
                case Schema.Body: return Body;
                case Schema.CreationTime: return Schema.Utc(CreationTime);
                case Schema.LastModificationTime: return Schema.Utc(LastModificationTime);
                case Schema.Sensitivity:
                case Schema.ExchangeSensitivity: return (int)Sensitivity;
                case Schema.Importance: return (int)(OlImportance)Importance;
                case Schema.Keywords: return Categories.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray();
            }
            return null;
        }
    }

    //-------------------------------------------------------------------------

    public class MailItem : MailboxItem
    {
        internal MailItem(Application application) : base(application, "IPM.Note")
        {
            Recipients = new Recipients(this);
        }

        public Recipients Recipients { get; private set; }
        public string HTMLBody { get => Text(); set => Set(value); }
        public bool Sent { get => Get<bool>(); internal set => Set(value); }
        /// <summary>
        /// Outlook has SentOn and ReceivedTime as read-only, but this stub lets both be set.
        /// </summary>
        public DateTime SentOn { get => Get(NoDate); set => Set(value); }
        public DateTime ReceivedTime { get => Get(NoDate); set => Set(value); }
        public bool UnRead { get => Get<bool>(); set => Set(value); }
        public string SenderName { get => Text(); set => Set(value); }
        public string SenderEmailAddress { get => Text(); set => Set(value); }

        /// <summary>"SMTP" or "EX".</summary>
        public string SenderEmailType { get => Text(); set => Set(value); }
        public string ConversationIndex { get => Text(); set => Set(value); }

        /// <summary>The sender's address entry, null when the mail has no sender yet.</summary>
        public AddressEntry Sender
        {
            get
            {
                if (string.IsNullOrEmpty(SenderEmailAddress))
                    return null;
                return Session.GetAddressEntry(SenderName, SenderEmailAddress, string.IsNullOrEmpty(SenderEmailType) ? "SMTP" : SenderEmailType);
            }
            set
            {
                SenderName = value?.Name ?? "";
                SenderEmailAddress = value?.Address ?? "";
                SenderEmailType = value?.Type ?? "";
            }
        }

        public string To { get => Names(OlMailRecipientType.olTo); set => SetNames(OlMailRecipientType.olTo, value); }
        public string CC { get => Names(OlMailRecipientType.olCC); set => SetNames(OlMailRecipientType.olCC, value); }
        public string BCC { get => Names(OlMailRecipientType.olBCC); set => SetNames(OlMailRecipientType.olBCC, value); }

        /// <summary>
        /// Sends the mail: ItemSend may cancel; otherwise it is marked sent from the current user
        /// and stored in Sent Items.
        /// </summary>
        public void Send()
        {
            if (Sent)
                throw new COMException("This message has already been sent.");
            Recipients.ResolveAll();
            if (Recipients.Count == 0)
                throw new COMException("There must be at least one name in the To, Cc or Bcc box.");
            if (!Application.RaiseItemSend(this))
                return;
            var user = Session.CurrentUser;
            if (user != null && string.IsNullOrEmpty(SenderEmailAddress))
                Sender = user.AddressEntry;
            Sent = true;
            SentOn = DateTime.Now;
            var sentItems = Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
            if (IsStored)
                Move(sentItems);
            else
                SaveInto(sentItems);
            LastModificationTime = SentOn;
        }

        protected override void OnSave()
        {
            Recipients.ResolveAll();
            if (string.IsNullOrEmpty(ConversationIndex))
                ConversationIndex = "01" + DateTime.UtcNow.ToFileTimeUtc().ToString("X16").Substring(0, 10) + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        protected override void CopyParts(MailboxItem copy)
        {
            var mail = (MailItem)copy;
            mail.Recipients = new Recipients(mail);
            foreach (var r in Recipients.List)
                mail.Recipients.Add(r.Name).Type = r.Type;
        }

        internal override object GetSchemaProperty(string key)
        {
            switch (key)
            {
                case Schema.SentRepresentingEntryId: return Sender == null ? null : Schema.HexToBytes(Sender.ID);
                case Schema.SenderName:
                case Schema.HttpMailSenderName: return SenderName;
                case Schema.SenderEmailAddress: return SenderEmailAddress;
                case Schema.ClientSubmitTime: return Schema.Utc(SentOn);
                case Schema.DeliveryTime:
                case Schema.HttpMailDateReceived: return Schema.Utc(ReceivedTime);
                case Schema.HttpMailHtmlDescription: return HTMLBody;
                case Schema.ConversationIndex: return Schema.HexToBytes(ConversationIndex);
            }
            return base.GetSchemaProperty(key);
        }

        private string Names(OlMailRecipientType type)
        {
            return string.Join("; ", Recipients.List.Where(r => r.Type == (int)type).Select(r => r.Name));
        }

        private void SetNames(OlMailRecipientType type, string names)
        {
            Recipients.List.RemoveAll(r => r.Type == (int)type);
            foreach (var name in (names ?? "").Split(';').Select(n => n.Trim()).Where(n => n.Length > 0))
                Recipients.Add(name).Type = (int)type;
        }
    }

    //-------------------------------------------------------------------------

    public class ContactItem : MailboxItem
    {
        internal const string PictureName = "ContactPicture.jpg";

        internal ContactItem(Application application) : base(application, "IPM.Contact")
        {
        }

        public string Title { get => Text(); set => Set(value); }
        public string FirstName { get => Text(); set => Set(value); }
        public string MiddleName { get => Text(); set => Set(value); }
        public string LastName { get => Text(); set => Set(value); }
        public string Suffix { get => Text(); set => Set(value); }

        /// <summary>As set, or made of first, middle and last name.</summary>
        public string FullName
        {
            get => Get<string>() ?? string.Join(" ", new[] { FirstName, MiddleName, LastName }.Where(s => s.Length > 0));
            set => Set(value);
        }

        public string FullNameAndCompany => CompanyName.Length == 0 ? FullName : FullName.Length == 0 ? CompanyName : FullName + "\r\n" + CompanyName;
        public string CompanyName { get => Text(); set => Set(value); }
        public string JobTitle { get => Text(); set => Set(value); }
        public string WebPage { get => Text(); set => Set(value); }
        public string BusinessTelephoneNumber { get => Text(); set => Set(value); }
        public string Business2TelephoneNumber { get => Text(); set => Set(value); }
        public string BusinessFaxNumber { get => Text(); set => Set(value); }
        public string CompanyMainTelephoneNumber { get => Text(); set => Set(value); }
        public string MobileTelephoneNumber { get => Text(); set => Set(value); }
        public string HomeTelephoneNumber { get => Text(); set => Set(value); }
        public string Home2TelephoneNumber { get => Text(); set => Set(value); }
        public string HomeFaxNumber { get => Text(); set => Set(value); }
        public string BusinessAddressStreet { get => Text(); set => Set(value); }
        public string BusinessAddressCity { get => Text(); set => Set(value); }
        public string BusinessAddressState { get => Text(); set => Set(value); }
        public string BusinessAddressPostalCode { get => Text(); set => Set(value); }
        public string BusinessAddressCountry { get => Text(); set => Set(value); }
        public string HomeAddressStreet { get => Text(); set => Set(value); }
        public string HomeAddressCity { get => Text(); set => Set(value); }
        public string HomeAddressState { get => Text(); set => Set(value); }
        public string HomeAddressPostalCode { get => Text(); set => Set(value); }
        public string HomeAddressCountry { get => Text(); set => Set(value); }
        public string MailingAddressStreet { get => Text(); set => Set(value); }
        public string MailingAddressCity { get => Text(); set => Set(value); }
        public string MailingAddressState { get => Text(); set => Set(value); }
        public string MailingAddressPostalCode { get => Text(); set => Set(value); }
        public string MailingAddressCountry { get => Text(); set => Set(value); }
        public string Email1Address { get => Text(); set => Set(value); }
        public string Email2Address { get => Text(); set => Set(value); }
        public string Email3Address { get => Text(); set => Set(value); }
        public string Email1DisplayName { get => Get<string>() ?? DisplayNameOf(Email1Address); set => Set(value); }
        public string Email2DisplayName { get => Get<string>() ?? DisplayNameOf(Email2Address); set => Set(value); }
        public string Email3DisplayName { get => Get<string>() ?? DisplayNameOf(Email3Address); set => Set(value); }
        public string Email1AddressType { get => Get<string>() ?? TypeOf(Email1Address); set => Set(value); }
        public string Email2AddressType { get => Get<string>() ?? TypeOf(Email2Address); set => Set(value); }
        public string Email3AddressType { get => Get<string>() ?? TypeOf(Email3Address); set => Set(value); }

        /// <summary>The id of the address entry for the e-mail address (accepted by NameSpace.GetAddressEntryFromID), or "".</summary>
        public string Email1EntryID => EntryIdOf(Email1Address, Email1AddressType);
        public string Email2EntryID => EntryIdOf(Email2Address, Email2AddressType);
        public string Email3EntryID => EntryIdOf(Email3Address, Email3AddressType);

        public bool HasPicture => Attachments.List.Any(a => string.Equals(a.DisplayName, PictureName, StringComparison.OrdinalIgnoreCase));

        public void AddPicture(string Path)
        {
            RemovePicture();
            Attachments.Add(Path, OlAttachmentType.olByValue, 0, PictureName);
        }

        public void RemovePicture() => Attachments.List.RemoveAll(a => string.Equals(a.DisplayName, PictureName, StringComparison.OrdinalIgnoreCase));

        /// <summary>The notes as RTF bytes: as set, or made from Body.</summary>
        public object RTFBody
        {
            // Outlook keeps RTFBody and Body in step, but here setting RTFBody leaves Body
            // unchanged, and once RTFBody is set it is no longer rebuilt from Body.
            get => Get<byte[]>() ?? System.Text.Encoding.ASCII.GetBytes(@"{\rtf1\ansi " + RtfEscape(Body) + "}");
            set => Set((byte[])value);
        }

        internal override object GetSchemaProperty(string key)
        {
            switch (key)
            {
                case Schema.Email1Address: return Email1Address;
                case Schema.Email2Address: return Email2Address;
                case Schema.Email3Address: return Email3Address;
                case Schema.Email1Type: return Email1AddressType;
                case Schema.Email2Type: return Email2AddressType;
                case Schema.Email3Type: return Email3AddressType;
                case Schema.Email1EntryId: return Schema.HexToBytes(Email1EntryID);
                case Schema.Email2EntryId: return Schema.HexToBytes(Email2EntryID);
                case Schema.Email3EntryId: return Schema.HexToBytes(Email3EntryID);
                case Schema.DisplayName: return FullName;
            }
            return base.GetSchemaProperty(key);
        }

        private string DisplayNameOf(string address) => address.Length == 0 ? "" : FullName + " (" + address + ")";

        private static string TypeOf(string address) => address.Length == 0 ? "" : address.StartsWith("/o=", StringComparison.OrdinalIgnoreCase) ? "EX" : "SMTP";

        private string EntryIdOf(string address, string type)
        {
            return address.Length == 0 ? "" : Session.GetAddressEntry(FullName, address, type).ID;
        }

        private static string RtfEscape(string text)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in text)
            {
                if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append(@"\par ");
                else if (c == '\r') continue;
                else if (c > 127) sb.Append(@"\u").Append((int)c).Append('?');
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }

    //-------------------------------------------------------------------------

    public class AppointmentItem : MailboxItem
    {
        private RecurrencePattern recurrence;

        internal AppointmentItem(Application application) : base(application, "IPM.Appointment")
        {
            Recipients = new Recipients(this);
            var now = DateTime.Now;
            Start = now.Date.AddHours(now.Hour + 1);
            End = Start.AddMinutes(30);
            ReminderSet = true;
            ReminderMinutesBeforeStart = 15;
        }

        public Recipients Recipients { get; private set; }
        public string Location { get => Text(); set => Set(value); }

        /// <summary>The organizer's name: as set, else the current user's.</summary>
        public string Organizer { get => Get<string>() ?? Session.CurrentUser?.Name ?? ""; set => Set(value); }
        public DateTime Start { get => Get<DateTime>(); set => Set(value); }
        public DateTime End { get => Get<DateTime>(); set => Set(value); }
        public int Duration { get => (int)(End - Start).TotalMinutes; set => End = Start.AddMinutes(value); }
        public bool AllDayEvent { get => Get<bool>(); set => Set(value); }
        public bool ReminderSet { get => Get<bool>(); set => Set(value); }
        public int ReminderMinutesBeforeStart { get => Get<int>(); set => Set(value); }
        public TimeZone StartTimeZone { get => Get<TimeZone>() ?? Application.TimeZones.CurrentTimeZone; set => Set(value); }
        public TimeZone EndTimeZone { get => Get<TimeZone>() ?? Application.TimeZones.CurrentTimeZone; set => Set(value); }
        public bool IsRecurring => recurrence != null;

        /// <summary>The organizer's address entry (PR_SENT_REPRESENTING_ENTRYID): as the mailbox file gives it, else the current user's.</summary>
        internal AddressEntry OrganizerEntry { get; set; }

        /// <summary>The recurrence pattern, created (weekly, from the start) if the appointment has none.</summary>
        public RecurrencePattern GetRecurrencePattern()
        {
            if (recurrence == null)
            {
                recurrence = new RecurrencePattern(this);
                Set(true, nameof(IsRecurring));
            }
            return recurrence;
        }

        public void ClearRecurrencePattern()
        {
            if (recurrence == null)
                return;
            recurrence = null;
            Set(false, nameof(IsRecurring));
        }

        protected override void OnSave() => Recipients.ResolveAll();

        protected override void CopyParts(MailboxItem copy)
        {
            var appointment = (AppointmentItem)copy;
            appointment.Recipients = new Recipients(appointment);
            foreach (var r in Recipients.List)
                appointment.Recipients.Add(r.Name).Type = r.Type;
            appointment.recurrence = recurrence?.CopyFor(appointment);
        }

        internal override object GetSchemaProperty(string key)
        {
            switch (key)
            {
                case Schema.DtStart: return Schema.Utc(Start);
                case Schema.DtEnd:
                    // A series ends with its pattern; one without an end date runs to the end of time (4500-08-31).
                    if (recurrence == null)
                        return Schema.Utc(End);
                    return recurrence.NoEndDate ? new DateTime(4500, 8, 31, 23, 59, 0, DateTimeKind.Utc)
                        : (recurrence.PatternEndDate.Date + recurrence.EndTime.TimeOfDay).ToUniversalTime();
                case Schema.Location: return Location;
                case Schema.Duration: return Duration;
                case Schema.SentRepresentingEntryId:
                    var organizer = OrganizerEntry ?? Session.CurrentUser?.AddressEntry;
                    return organizer == null ? null : Schema.HexToBytes(organizer.ID);
            }
            return base.GetSchemaProperty(key);
        }
    }
}
