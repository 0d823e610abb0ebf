/*
 * Produces a T-SQL batch that deletes one attribute, not the element, from a source's stored XML;
 * the attribute used to find the element is the one removed.
 */
using System;
using PellaRel.Common;

namespace PellaRel.Studio.Meta.ExceptionAdjuster
{
    class RemoveAttributeAdjuster : SourceExceptionAdjuster
    {
        public override AdjustTypeEnum GetAdjustType()
        {
            return AdjustTypeEnum.RemoveAttribute;
        }

        public override string GetAdjustCommand(LoadSourceExceptionAdjustMessage LoadSourceExceptionMessage, object sysUserID)
        {
            string res = String.Empty;

            // Reads ElementType, ElementAttributeName and ElementAttributeValue from the XmlItem
            // in FailedObject.
            XmlItem xmlItem = LoadSourceExceptionMessage.FailedObject as XmlItem;

            // For Control, Name and Btn1 the path is (//Control[@Name="Btn1"]/@Name)[1], so the
            // Control element stays but loses its Name; exist guards the update and an empty path
            // matches ''.
            res = String.Format(
              @" UPDATE meta_data_source_xml "
            + @"  SET body.modify('delete (//{0}[@{1}=""{2}""]/@{1})[1]') "
            + @"  , changed_by = {5} "
            + @"  WHERE source_id = {3} AND body.exist('//{0}[@{1}=""{2}""]/@{1}') = 1 "
            + (Utils.IsEmpty(LoadSourceExceptionMessage.SourcePath) ? "AND path = ''" : "AND path = '{4}'") + Environment.NewLine +
            @"GO" + Environment.NewLine,
              Utils.ToString(xmlItem.GetAttribute("ElementType")).Replace("'", "''")
            , Utils.ToString(xmlItem.GetAttribute("ElementAttributeName")).Replace("'", "''")
            , Utils.ToString(xmlItem.GetAttribute("ElementAttributeValue")).Replace("'", "''")
            , LoadSourceExceptionMessage.SourceID
            , Utils.ToString(LoadSourceExceptionMessage.SourcePath).Replace("'", "''")
            , sysUserID
            );
            return res;
        }
    }
}
