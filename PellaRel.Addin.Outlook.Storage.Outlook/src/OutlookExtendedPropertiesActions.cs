namespace PellaRel.Addin.Outlook.Storage.Outlook
{
    using System;

    using Microsoft.Office.Interop.Outlook;

    using PellaRel.Addin.Outlook.Common.Helpers;
    using PellaRel.Addin.Outlook.Common.Utils;

    /// <summary>
    /// The outlook extended item properties.
    /// </summary>
    public static class ExtendedOutlookItemProperties
    {
        #region Constants

        /// <summary>
        ///     The inbox 360 cache id.
        /// </summary>
        public const string Inbox360CacheId = "Inbox360CacheId";

        /// <summary>
        /// The crm synch before send.
        /// </summary>
        public const string CRMSynchBeforeSend = "CRMSynchBeforeSend";
        #endregion

        #region Static Fields

        /// <summary>
        /// The most essential part of cache id .. this helps to say item is already in I360 cache 
        /// .. this property should never be changed.
        /// </summary>
        public static string CacheDatabaseGuid { get; set; }

        /// <summary>
        /// The properties.
        /// </summary>
        public static OutlookExtendedProperties Properties { get; private set; }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes static members of the <see cref="ExtendedOutlookItemProperties"/> class.
        /// </summary>
        static ExtendedOutlookItemProperties()
        {
            // Created once when the class is first touched, so every caller shares one instance;
            // its constructor is internal, so code outside this assembly cannot make another.
            Properties = new OutlookExtendedProperties();
        }

        #endregion
    }

    /// <summary>
    /// The outlook extended properties.
    /// </summary>
    public class OutlookExtendedProperties : ExtendedProperties
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="OutlookExtendedProperties"/> class.
        /// </summary>
        internal OutlookExtendedProperties()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The add or update cache id.
        /// </summary>
        /// <param name="mailItem">
        /// The mail item.
        /// </param>
        /// <param name="cacheId">
        /// The cache id.
        /// </param>
        public void AddOrUpdateCacheId(MailItem mailItem, int cacheId)
        {
            // Fetched into a local so the COM wrapper can be released in the finally below;
            // leaving it unreleased keeps a reference to the mail item alive.
            var mailItemProperties = mailItem.ItemProperties;
            try
            {
                // The value is written as "<CacheDatabaseGuid>.MailItem.<cacheId>", e.g. cacheId
                // 42 gives "<guid>.MailItem.42", which GetCacheId splits on dots.
                var mailItemCacheProperty = mailItemProperties.Add(
                    ExtendedOutlookItemProperties.Inbox360CacheId, 
                    OlUserPropertyType.olText, 
                    Type.Missing, 
                    Type.Missing);
                // The inner finally releases the property even when setting Value throws, before
                // the outer finally releases the collection.
                try
                {
                    // A null CacheDatabaseGuid formats as empty, giving ".MailItem.42"; that still
                    // parses back only while the stored guid is also null or empty.
                    mailItemCacheProperty.Value = string.Format(
                        "{0}.MailItem.{1}", ExtendedOutlookItemProperties.CacheDatabaseGuid, cacheId);
                }
                finally
                {
                    // Release Cache ItemProperty
                    Marshalling.ReleaseOutlookObject(mailItemCacheProperty);
                }
            }
            finally
            {
                // Release ItemProperties
                Marshalling.ReleaseOutlookObject(mailItemProperties);
            }
        }

        /// <summary>
        /// The get cache id.
        /// </summary>
        /// <param name="mailItem">
        /// The mail item.
        /// </param>
        /// <returns>
        /// The mail item cache id.
        /// </returns>
        public int GetCacheId(MailItem mailItem)
        {
            var mailItemProperties = mailItem.ItemProperties;
            var normalCacheID = 0;
            // Declared outside the try so the finally can release it even when the indexer throws.
            ItemProperty mailItemCacheProperty = null;
            try
            {
                // The indexer's result is checked for null because a missing property may come
                // back as null rather than an exception.
                mailItemCacheProperty = mailItemProperties[ExtendedOutlookItemProperties.Inbox360CacheId];
                if (mailItemCacheProperty != null)
                {
                    // A null Value throws here, outside the inner catch, so the property is not
                    // deleted in that case.
                    string tmpCacheId = mailItemCacheProperty.Value.ToString();

                    // Anything in the parse that throws (too few parts, non-numeric id, overflow)
                    // lands in the catch and removes the property.
                    try
                    {
                        // A guid holding dots would shift the parts and fail the checks below, so
                        // the guid must not contain '.'.
                        var tmpSplited = tmpCacheId.Split('.');

                        var tmpCacheDbGUID = tmpSplited[0];
                        var tmpEntityType = tmpSplited[1];
                        var tmpLocalCacheId = tmpSplited[2];
                        // A value from another cache database or entity type is left in place and
                        // 0 is returned, unlike an unparsable one, which is deleted.
                        if (ExtendedOutlookItemProperties.CacheDatabaseGuid == tmpCacheDbGUID && tmpEntityType == "MailItem")
                        {
                            // Extra parts after the third are ignored; "g.MailItem.7.x" returns 7.
                            normalCacheID = Convert.ToInt32(tmpLocalCacheId);
                        }
                    }
                    catch
                    {
                        // Cache id is for some unknown reason using another format .. reset it.
                        try
                        {
                            // Deletion failures are swallowed so a broken value still yields 0
                            // rather than an exception.
                            mailItemCacheProperty.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                // Release Cache ItemProperty
                Marshalling.ReleaseOutlookObject(mailItemCacheProperty);

                // Release ItemProperties
                Marshalling.ReleaseOutlookObject(mailItemProperties);
            }

            // 0 means "no usable cache id" for every failure path, so a real id of 0 cannot be
            // told apart.
            return normalCacheID;
        }

        #endregion
    }
}
