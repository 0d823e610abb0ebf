/*
 * Keeps a fixed set of property identifiers as string constants, each a schema URI or URN, and
 * offers a lookup that turns a constant's identifier into its string at run time. Callers either
 * use a constant directly or pass its identifier as text to GetField, which reads the same value
 * back by reflection.
 */
namespace PellaRel.Addin.Outlook.Storage.Outlook
{
  /// <summary>
  /// Static and internal, so these constants are visible only inside this assembly and no instance
  /// is ever created.
  /// </summary>
  internal static class OutlookField
  {
    /// <summary>
    /// Most entries share the mapi proptag URI prefix and differ only in the trailing tag; changing
    /// a value changes what every caller reads, whether directly or through GetField.
    /// </summary>
    public const string PR_ENTRYID = "http://schemas.microsoft.com/mapi/proptag/0x0fff0102";
    public const string PR_LONGTERM_ENTRYID_FROM_TABLE = "http://schemas.microsoft.com/mapi/proptag/0x66700102";
    public const string PR_STORE_ENTRYID = "http://schemas.microsoft.com/mapi/proptag/0x0FFB0102";
    public const string PR_MESSAGE_CLASS = "http://schemas.microsoft.com/mapi/proptag/0x001a001e";
    public const string PR_SUBJECT = "http://schemas.microsoft.com/mapi/proptag/0x0037001E";
    public const string PR_LAST_MODIFICATION_TIME = "http://schemas.microsoft.com/mapi/proptag/0x30080040";
    /// <summary>
    /// A few entries use another schema prefix or a urn form instead of the proptag prefix.
    /// </summary>
    public const string PR_SENSITIVITY = "http://schemas.microsoft.com/exchange/sensitivity";
    public const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
    public const string PR_SENTMAIL_ENTRYID = "http://schemas.microsoft.com/mapi/proptag/0x35E40102";
    /// <summary>
    /// The EMAIL1, EMAIL2 and EMAIL3 groups share one braced set identifier and differ only in the
    /// trailing id.
    /// </summary>
    public const string PR_EMAIL1_TYPE = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/8082001f";
    public const string PR_EMAIL2_TYPE = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/8092001f";
    public const string PR_EMAIL3_TYPE = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/80a2001f";
    public const string PR_EMAIL1_ADDRESS = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/8084001f";
    public const string PR_EMAIL2_ADDRESS = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/8094001f";
    public const string PR_EMAIL3_ADDRESS = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/80a4001f";
    public const string PR_EMAIL1_ENTRYID = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/80850102";
    public const string PR_EMAIL2_ENTRYID = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/80950102";
    public const string PR_EMAIL3_ENTRYID = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/80a50102";
    public const string PR_DATE_START = "urn:schemas:calendar:dtstart";
    public const string PR_DATE_END = "urn:schemas:calendar:dtend";
    public const string PR_KEYWORDS = "urn:schemas-microsoft-com:office:office#Keywords";
    public const string PR_DURATION = "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82130003";
    public const string PR_SENT_REPRESENTING_ENTRYID = "http://schemas.microsoft.com/mapi/proptag/0x00410102";
    public const string PR_ACCESS = "http://schemas.microsoft.com/mapi/proptag/0x0FF40003";
    public const string PR_ATTACH_CONTENT_ID = "http://schemas.microsoft.com/mapi/proptag/0x3712001E";
    public const string PR_ATTACH_DISPOSITION = "http://schemas.microsoft.com/mapi/proptag/0x3716001E";
    public const string PR_INTERNET_MESSAGE_ID = "http://schemas.microsoft.com/mapi/proptag/0x1035001E";
    public const string PR_CONVERSATION_INDEX = "http://schemas.microsoft.com/mapi/proptag/0x00710102";
    public const string PR_USE_TNEF = "http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/0x8582000B";
    public const string PR_HTML_BODY = "urn:schemas:httpmail:htmldescription";
    public const string PR_SENDER_NAME = "urn:schemas:httpmail:sendername";

    /// <summary>
    /// Looks up a constant by its exact identifier; for example GetField("PR_SUBJECT") returns the
    /// PR_SUBJECT string above.
    /// </summary>
    public static string GetField(string name)
    {
      // Type.GetField matches public static fields case-sensitively, and a const is read with a
      // null target; an unknown name makes it return null, so the chained GetValue throws
      // NullReferenceException.
      return typeof (OutlookField).GetField(name).GetValue((object) null).ToString();
    }
  }
}
