/*
 * Produces a T-SQL batch that deletes, from a source's stored XML, the first element of a given
 * name whose given attribute has a given value.
 */
using System;
using PellaRel.Common;

namespace PellaRel.Studio.Meta.ExceptionAdjuster
{
    class RemoveAnyElementAdjuster : SourceExceptionAdjuster
    {
        public override AdjustTypeEnum GetAdjustType()
        {
            return AdjustTypeEnum.RemoveAnyElement;
        }

        public override string GetAdjustCommand(LoadSourceExceptionAdjustMessage LoadSourceExceptionMessage, object sysUserID)
        {
            string res = String.Empty;

            // FailedObject is read as an XmlItem whose ElementType, ElementAttributeName and
            // ElementAttributeValue attributes name the element to delete.
            XmlItem xmlItem = LoadSourceExceptionMessage.FailedObject as XmlItem;

            // For Control, Name and Btn1 the XQuery is delete (//Control[@Name="Btn1"])[1],
            // applied only where body.exist finds such an element; an empty path is matched as the
            // literal '', leaving {4} unused.
            res = String.Format(
              @" UPDATE meta_data_source_xml "
            + @"  SET body.modify('delete (//{0}[@{1}=""{2}""])[1]') "
            + @"  , changed_by = {5} "
            + @"  WHERE source_id = {3} AND body.exist('//{0}[@{1}=""{2}""]') = 1 "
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
