/*
 * Names the operators of a filter condition. Each carries a Description with readable text such as
 * Does Not Equal. Most operators come in pairs of a positive form and its negation. The SubQuery
 * region crosses five aggregates (Count, Sum, Min, Max, Avg) with six comparisons to make thirty
 * members, and Custom ends the list. The TypeConverter attribute makes component-model conversions
 * of this type go through MetaFilterConditionOperatorTypeConverter.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    /// <summary>
    /// TypeDescriptor.GetConverter returns this converter for the enum instead of the default
    /// EnumConverter. PropertyGrid and other component-model code use it for string conversion.
    /// </summary>
    [TypeConverter(typeof(MetaFilterConditionOperatorTypeConverter))]
    public enum MetaFilterConditionOperator
    {
        /// <summary>
        /// Values are implicit, starting with Equals = 0. The plain comparisons take 0 to 5 and the
        /// text, set, existence and emptiness tests take 6 to 17, so CountEquals is 18. Inserting
        /// any member shifts every later number.
        /// </summary>
        [Description("Equals")]
        Equals,
        [Description("Does Not Equal")]
        NotEquals,
        
        [Description("Less Than")]
        LessThan,
        [Description("Less Than Or Equal To")]
        LessThanOrEqualTo,
        [Description("Greater Than")]
        GreaterThan,
        [Description("Greater Than Or Equal To")]
        GreaterThanOrEqualTo,
        
        [Description("Contains")]
        Contains,
        [Description("Does Not Contain")]
        DoesNotContains,
        
        [Description("Starts With")]
        StartsWith,
        [Description("Does Not Start With")]
        DoesNotStartWith,
        
        [Description("Ends With")]
        EndsWith,
        [Description("Does Not End With")]
        DoesNotEndWith,

        [Description("In")]
        In,
        [Description("Not In")]
        NotIn,

        [Description("Exists")]
        Exists,
        [Description("Does Not Exist")]
        DoesNotExists,

        [Description("Is Empty")]
        IsEmpty,
        [Description("Is Not Empty")]
        IsNotEmpty,

        #region Operators for SubQuery
        /// <summary>
        /// Each aggregate group takes six consecutive values in the same comparison order: Count 18
        /// to 23, Sum 24 to 29, Min 30 to 35, Max 36 to 41 and Avg 42 to 47. So within a group,
        /// Equals is the group start and GreaterThanOrEqualTo is the start plus 5.
        /// </summary>
        [Description("Count Equals")]
        CountEquals,
        [Description("Count Does Not Equal")]
        CountDoesNotEqual,

        [Description("Count Less Than")]
        CountLessThan,
        [Description("Count Less Than Or Equal To")]
        CountLessThanOrEqualTo,
        [Description("Count Greater Than")]
        CountGreaterThan,
        [Description("Count Greater Than Or Equal To")]
        CountGreaterThanOrEqualTo,

        [Description("Sum Equals")]
        SumEquals,
        [Description("Sum Does Not Equal")]
        SumDoesNotEqual,

        [Description("Sum Less Than")]
        SumLessThan,
        [Description("Sum Less Than Or Equal To")]
        SumLessThanOrEqualTo,
        [Description("Sum Greater Than")]
        SumGreaterThan,
        [Description("Sum Greater Than Or Equal To")]
        SumGreaterThanOrEqualTo,

        [Description("Min Equals")]
        MinEquals,
        [Description("Min Does Not Equal")]
        MinDoesNotEqual,

        [Description("Min Less Than")]
        MinLessThan,
        [Description("Min Less Than Or Equal To")]
        MinLessThanOrEqualTo,
        [Description("Min Greater Than")]
        MinGreaterThan,
        [Description("Min Greater Than Or Equal To")]
        MinGreaterThanOrEqualTo,

        [Description("Max Equals")]
        MaxEquals,
        [Description("Max Does Not Equal")]
        MaxDoesNotEqual,

        [Description("Max Less Than")]
        MaxLessThan,
        [Description("Max Less Than Or Equal To")]
        MaxLessThanOrEqualTo,
        [Description("Max Greater Than")]
        MaxGreaterThan,
        [Description("Max Greater Than Or Equal To")]
        MaxGreaterThanOrEqualTo,

        [Description("Avg Equals")]
        AvgEquals,
        [Description("Avg Does Not Equal")]
        AvgDoesNotEqual,

        [Description("Avg Less Than")]
        AvgLessThan,
        [Description("Avg Less Than Or Equal To")]
        AvgLessThanOrEqualTo,
        [Description("Avg Greater Than")]
        AvgGreaterThan,
        [Description("Avg Greater Than Or Equal To")]
        AvgGreaterThanOrEqualTo,
        #endregion

        /// <summary>
        /// Custom follows the aggregate block at 48 and is the highest value.
        /// </summary>
        [Description("Custom")]
        Custom,
    }
}
