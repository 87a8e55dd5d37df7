/*
 * Static factories build the expression tree that a Filter serializes. A LogicalExpression joins
 * any number of children under one and/or operator. A ComparisonExpression compares an attribute
 * with a literal, with an empty-value marker, or with a second attribute. Nested filters come from
 * passing one Create result into another.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde
{
	public abstract class BDEExpression
	{
		public static LogicalExpression Create(LogicalOperator oper, params BDEExpression[] expressions){
			LogicalExpression logicalExpression = new LogicalExpression();
			logicalExpression.Operator = oper;

			foreach (BDEExpression expression in expressions){
				logicalExpression.AddExpression(expression);
			}

			return logicalExpression;
		}
		/// <summary>
		/// A null attributeValue sets EmptyValue instead of InstanceValue, so Create(EQUAL, "x")
		/// compares against an empty value.
		/// </summary>
		public static ComparisonExpression Create(ComparisonOperator compOperator, string attributeName, string attributeValue = null){
			ComparisonExpression comparisonExpression = new ComparisonExpression();
			comparisonExpression.Operator = compOperator;
			comparisonExpression.AttributeName1 = attributeName;
            if (attributeValue != null)
            {
                comparisonExpression.InstanceValue = attributeValue;
            }
            else {
                comparisonExpression.EmptyValue = new EmptyValue();
            }

			return comparisonExpression;
		}

		public static ComparisonExpression CreateAttributeComparison(ComparisonOperator compOperator, string attributeName1, string attributeName2){
			ComparisonExpression comparisonExpression = new ComparisonExpression ();
			comparisonExpression.Operator = compOperator;
			comparisonExpression.AttributeName1 = attributeName1;
			comparisonExpression.AttributeName2 = attributeName2;

			return comparisonExpression;
		}
	}
}
