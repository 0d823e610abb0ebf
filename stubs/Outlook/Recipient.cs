// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): recipients and the
// session's address book (address entries, Exchange users). Address entry ids are uppercase hex.
using System;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public class Recipients : OlCollection<Recipient>
    {
        internal Recipients(MailboxItem item) : base(item)
        {
        }

        internal override Recipient FindByName(string name)
        {
            return List.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds an unresolved To recipient (a required attendee of a meeting).</summary>
        public Recipient Add(string Name)
        {
            var recipient = new Recipient(((MailboxItem)Parent).Session, this, Name, (int)OlMailRecipientType.olTo);
            List.Add(recipient);
            return recipient;
        }

        public void Remove(int Index) => List.Remove(this[Index]);

        public bool ResolveAll()
        {
            var all = true;
            foreach (var recipient in List)
                all &= recipient.Resolve();
            return all;
        }
    }

    public class Recipient
    {
        private readonly Recipients owner;
        private string address;

        internal Recipient(NameSpace session, Recipients owner, string name, int type)
        {
            Session = session;
            this.owner = owner;
            Name = name;
            Type = type;
        }

        public NameSpace Session { get; }
        public Application Application => Session.Application;
        public object Parent => owner?.Parent ?? Session;
        public string Name { get; private set; }

        /// <summary>An OlMailRecipientType value (or, for meetings, 1 required / 2 optional attendee).</summary>
        public int Type { get; set; }
        public AddressEntry AddressEntry { get; private set; }
        public bool Resolved => AddressEntry != null;
        public string Address => AddressEntry?.Address ?? address ?? "";

        /// <summary>Resolves the name against the address book and the contacts; true when it names someone.</summary>
        public bool Resolve()
        {
            if (AddressEntry != null)
                return true;
            var entry = Session.Resolve(Name);
            if (entry == null)
                return false;
            SetEntry(entry);
            return true;
        }

        internal void SetEntry(AddressEntry entry)
        {
            AddressEntry = entry;
            address = entry.Address;
            Name = string.IsNullOrEmpty(entry.Name) ? entry.Address : entry.Name;
        }
    }

    public class AddressEntry : IPropertySource
    {
        private readonly System.Collections.Generic.Dictionary<string, object> extended = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal AddressEntry(NameSpace session, string id, string name, string address, string type, string smtpAddress)
        {
            Session = session;
            ID = id;
            Name = name;
            Address = address;
            Type = type;
            SmtpAddress = smtpAddress;
        }

        /// <summary>"00000000" + hex of "TYPE:address" (address lower-cased), so the same address always has the same id.</summary>
        internal static string MakeId(string type, string address)
        {
            return "00000000" + Schema.BytesToHex(Encoding.UTF8.GetBytes(type.ToUpperInvariant() + ":" + (address ?? "").ToLowerInvariant()));
        }

        internal string SmtpAddress { get; }
        internal ExchangeUser ExchangeUser { get; set; }

        public NameSpace Session { get; }
        public Application Application => Session.Application;
        public object Parent => Session;
        public string ID { get; }
        public string Name { get; internal set; }

        /// <summary>The SMTP address, or the X.500 DN of an "EX" entry.</summary>
        public string Address { get; }

        /// <summary>"SMTP" or "EX".</summary>
        public string Type { get; }
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(this);

        /// <summary>The contact whose e-mail address is this entry's SMTP address, or null.</summary>
        public ContactItem GetContact()
        {
            return Session.StoreList.SelectMany(s => s.Index.Values).OfType<ContactItem>().FirstOrDefault(c =>
                new[] { c.Email1Address, c.Email2Address, c.Email3Address }.Any(a => string.Equals(a, SmtpAddress, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>The Exchange user of an "EX" entry, else null.</summary>
        public ExchangeUser GetExchangeUser()
        {
            if (Type != "EX")
                return null;
            if (ExchangeUser == null)
            {
                // In this stub the first and last names come from splitting the display name at
                // its first space, so a name "A B C" gives "A" and "B C". Outlook reads them from
                // the Exchange directory instead.
                var parts = (Name ?? "").Split(new[] { ' ' }, 2);
                ExchangeUser = new ExchangeUser(this, parts[0], parts.Length > 1 ? parts[1] : "");
            }
            return ExchangeUser;
        }

        object IPropertySource.GetSchemaProperty(string name)
        {
            switch (Schema.Key(name))
            {
                case Schema.SmtpAddress: return SmtpAddress;
                case Schema.EmailAddress: return Address;
                case Schema.AddrType: return Type;
                case Schema.DisplayName: return Name;
                case Schema.EntryId: return Schema.HexToBytes(ID);
            }
            return Schema.Extended(extended, name);
        }

        void IPropertySource.SetSchemaProperty(string name, object value) => extended[name] = value;
    }

    public class ExchangeUser
    {
        private readonly AddressEntry entry;

        internal ExchangeUser(AddressEntry entry, string firstName, string lastName)
        {
            this.entry = entry;
            FirstName = firstName;
            LastName = lastName;
        }

        public string PrimarySmtpAddress => entry.SmtpAddress;
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
