/*
 * Models a filter as a tree where each expression joins its field comparisons and nested child
 * expressions with one operator, and each field expression compares a key with a value.
 */
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Sync
{
    public class FilterExpression
    {
        public FilterExpression()
        {
            // Both lists start empty, not null, so callers can add to them at once.
            FieldExpressions = new List<FilterFieldExpression>();
            FilterExpressions = new List<FilterExpression>();
        }

        public FieldOperator Operator { get; set; }

        public List<FilterFieldExpression> FieldExpressions { get; set; }

        public List<FilterExpression> FilterExpressions { get; set; }
    }

    public class FilterFieldExpression
    {
        public ComparerOperator Operator { get; set; }


        public string Key { get; set; }

        public string Value { get; set; }
    }
}
