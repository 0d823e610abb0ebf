/*
 * Base for adjusters that turn a recorded load problem into SQL text; AdjustType calls
 * GetAdjustType on each read, and both base methods throw, so every subclass must override both.
 */
using System;

namespace PellaRel.Studio.Meta.ExceptionAdjuster
{
    abstract public class SourceExceptionAdjuster
    {
        public AdjustTypeEnum AdjustType { get { return GetAdjustType(); } }

        public virtual AdjustTypeEnum GetAdjustType()
        {
            throw new Exception("You must override method GetAdjustType");
        }

        public virtual string GetAdjustCommand(LoadSourceExceptionAdjustMessage LoadSourceExceptionMessage, object sysUserID)
        {
            throw new Exception("You must override method GetAdjustCommand");
        }
    }
}
