/*
 * Represents an operator node of the filter tree. It writes logicalOperator first, then each child
 * under a ComparisonExpression or LogicalExpression element chosen by the child's type.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde {
    [XmlInclude(typeof(ComparisonExpression))]
	public class LogicalExpression : BDEExpression{
		internal LogicalExpression(){
		}

		[XmlElement("logicalOperator", Order=1)]
		public LogicalOperator Operator { get; set; }

		[XmlElement("ComparisonExpression",  typeof(ComparisonExpression), Order=2)]
		[XmlElement("LogicalExpression",  typeof(LogicalExpression), Order=2)]
		public List<BDEExpression> Expression;

		/// <summary>
		/// Creates the list lazily, so a node with no children keeps a null list.
		/// </summary>
		internal void AddExpression(BDEExpression expression) {
			if (Expression == null) {
				Expression = new List<BDEExpression>();
			}

			Expression.Add (expression);
		}
	}
}
