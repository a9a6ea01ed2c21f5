/*
 * Builds the filter tree sent in a request. A Filter holds one root expression: either a logical
 * node joining child expressions under one operator, or a comparison of an attribute against a
 * value, an empty marker or a second attribute. Both constructors are internal, so outside code
 * builds nodes through the static Create methods. The XmlElement attributes pick the element name
 * from each node's runtime type, so the two kinds nest to any depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde
{
    /// <summary>
    /// Carries no data; Create writes it as an emptyValue element in place of an instance value
    /// when none is given.
    /// </summary>
    public class EmptyValue
    {
        
    }

    [XmlType("Filter")]
    public class Filter
    {
        [XmlElement(Type = typeof(LogicalExpression), ElementName = "LogicalExpression")]
        [XmlElement(Type = typeof(ComparisonExpression), ElementName = "ComparisonExpression")]
        public BDEExpression Expression { get; set; }
    }

    public abstract class BDEExpression
    {
        public static LogicalExpression Create(LogicalOperator oper, params BDEExpression[] expressions)
        {
            var exp = new LogicalExpression() { Operator = oper };
            foreach (var operand in expressions)
                exp.AddExpression(operand);
            return exp;
        }

        public static ComparisonExpression Create(ComparisonOperator compOperator, string attributeName, string attributeValue = null)
        {
            var exp = new ComparisonExpression() { Operator = compOperator, AttributeName1 = attributeName };
            // A null value sets EmptyValue instead, so only one of instanceValue and emptyValue is
            // written; an empty string still counts as a value.
            if (attributeValue != null)
                exp.InstanceValue = attributeValue;
            else
                exp.EmptyValue = new EmptyValue();
            return exp;
        }

        public static ComparisonExpression CreateAttributeComparison(ComparisonOperator compOperator, string attributeName1, string attributeName2)
        {
            // Neither InstanceValue nor EmptyValue is set, so the node compares two attribute
            // names.
            return new ComparisonExpression() { Operator = compOperator, AttributeName1 = attributeName1, AttributeName2 = attributeName2 };
        }
    }

    [XmlInclude(typeof(ComparisonExpression))]
    public class LogicalExpression : BDEExpression
    {
        [XmlElement("logicalOperator", Order=1)]
        public LogicalOperator Operator { get; set; }

        [XmlElement(Type = typeof(ComparisonExpression), ElementName = "ComparisonExpression", Order = 2)]
        [XmlElement(Type = typeof(LogicalExpression), ElementName = "LogicalExpression", Order = 2)]
        public List<BDEExpression> Expression;

        internal LogicalExpression() { }

        internal void AddExpression(BDEExpression expression)
        {
            if (this.Expression == null)
                this.Expression = new List<BDEExpression>();
            this.Expression.Add(expression);
        }
    }

    public class ComparisonExpression : BDEExpression
    {
        internal ComparisonExpression() { }

        [XmlElement("comparisonOperator")]
        public ComparisonOperator Operator { get; set; }

        [XmlElement("attributeName")]
        public List<string> AttributeNames { get; set; }

        [XmlIgnore]
        public string AttributeName1 { 
            get 
            {
                if (AttributeNames != null && AttributeNames.Count() > 0)
                    return AttributeNames[0];
                return null;
            }
            set
            {
                // Setting the first name never shrinks the list, so a second name set earlier is
                // kept.
                InitAttributeNames(1);
                AttributeNames[0] = value;
            }
        }

        [XmlIgnore]
        public string AttributeName2
        {
            get
            {
                if (AttributeNames != null && AttributeNames.Count() > 1)
                    return AttributeNames[1];
                return null;
            }
            set
            {
                // On a fresh node this pads to two entries, giving ["", value] until
                // AttributeName1 is set.
                InitAttributeNames(2);
                AttributeNames[1] = value;
            }
        }

        [XmlElement("instanceValue")]
        public string InstanceValue { get; set; }

        [XmlElement("emptyValue")]
        public EmptyValue EmptyValue{ get; set; }


        /// <summary>
        /// Only grows the list with empty strings; existing entries are never overwritten or
        /// removed.
        /// </summary>
        private void InitAttributeNames(int minCount)
        {
            if (AttributeNames == null)
                AttributeNames = new List<string>();
            for (; AttributeNames.Count < minCount; )
                AttributeNames.Add("");
        }
    }
}
