// Stand-in for the LN business server (see README): business entity (BDE) calls over a plain
// in-memory store per BDE name. An entity's key is its first child element.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace LNServer
{
    public class BdeService
    {
        private readonly Dictionary<string, List<XElement>> stores = new Dictionary<string, List<XElement>>();
        private readonly Dictionary<int, Queue<XElement>> iterators = new Dictionary<int, Queue<XElement>>();
        private readonly Dictionary<string, int> mobileLocations;
        private int lastIterator;

        public BdeService(Dictionary<string, int> mobileLocations)
        {
            this.mobileLocations = mobileLocations;
        }

        /// <summary>
        /// The reply of a method: its Response element, or a Result element for a refused call.
        /// </summary>
        public XElement Execute(string bdeName, string method, XElement request)
        {
            XElement control = request.Element("ControlArea") ?? new XElement("ControlArea");
            XElement entity = request.Element("DataArea") == null ? null : request.Element("DataArea").Elements().FirstOrDefault();
            var response = new XElement(method + "Response");
            lock (stores)
            {
                if (control.Element("mobileId") != null && control.Element("mobileLocn") != null)
                {
                    lock (mobileLocations)
                    {
                        mobileLocations[(string)control.Element("mobileId")] = (int)control.Element("mobileLocn");
                    }
                }
                List<XElement> store;
                if (!stores.TryGetValue(bdeName ?? "", out store))
                {
                    store = stores[bdeName ?? ""] = new List<XElement>();
                }
                try
                {
                    switch (method)
                    {
                        case "Create":
                            XElement key = Key(entity);
                            if (Find(store, key) != null)
                            {
                                throw new RefusedException(string.Format("{0} {1} already exists", bdeName, key.Value));
                            }
                            XElement created = new XElement(entity);
                            created.Attributes("actionType").Remove();
                            store.Add(created);
                            response.Add(new XElement("DataArea", created), new XElement("InformationArea", new XElement("Message",
                                new XElement("messageCode", "created"), new XElement("messageType", "Information"),
                                new XElement("messageText", "Identifiers: " + key.Name.LocalName + "=" + key.Value))));
                            break;
                        case "Change":
                            XElement changed = Existing(bdeName, store, entity);
                            foreach (XElement field in entity.Elements().Skip(1))
                            {
                                changed.Elements(field.Name).Remove();
                                changed.Add(new XElement(field));
                            }
                            response.Add(new XElement("DataArea", changed));
                            break;
                        case "Delete":
                            store.Remove(Existing(bdeName, store, entity));
                            break;
                        case "Show":
                            response.Add(new XElement("DataArea", Existing(bdeName, store, entity)));
                            break;
                        case "List":
                            List(control, store, response);
                            break;
                        default:
                            throw new RefusedException(string.Format("Method '{0}' is not supported by business entity '{1}'", method, bdeName));
                    }
                }
                catch (RefusedException e)
                {
                    return new XElement("Result", new XElement("messageCode", "refused"),
                        new XElement("messageType", "Error"), new XElement("messageText", e.Message));
                }
            }
            return response;
        }

        /// <summary>
        /// A page of at most iteratorFetchSize entities; while more remain, the reply names an
        /// iterator that the next call asks for, and paging=clear drops it.
        /// </summary>
        private void List(XElement control, List<XElement> store, XElement response)
        {
            int iteratorId = (int?)control.Element("iteratorID") ?? 0;
            Queue<XElement> pending;
            if (iteratorId != 0)
            {
                if (!iterators.TryGetValue(iteratorId, out pending))
                {
                    throw new RefusedException("Iterator " + iteratorId + " is unknown");
                }
                if ((string)control.Element("paging") == "clear")
                {
                    iterators.Remove(iteratorId);
                    return;
                }
            }
            else
            {
                XElement filter = control.Element("Filter") == null ? null : control.Element("Filter").Elements().FirstOrDefault();
                IEnumerable<XElement> matches = store.Where(e => filter == null || Matches(filter, e));
                int max = (int?)control.Element("maxNumberOfObjects") ?? 0;
                pending = new Queue<XElement>((max > 0 ? matches.Take(max) : matches).Select(e => new XElement(e)));
            }
            int fetchSize = (int?)control.Element("iteratorFetchSize") ?? 0;
            var page = new XElement("DataArea");
            while (pending.Count > 0 && (fetchSize <= 0 || page.Elements().Count() < fetchSize))
            {
                page.Add(pending.Dequeue());
            }
            var controlArea = new XElement("ControlArea");
            if (pending.Count > 0)
            {
                if (iteratorId == 0)
                {
                    iteratorId = ++lastIterator;
                    iterators[iteratorId] = pending;
                }
                controlArea.Add(new XElement("iteratorID", iteratorId));
            }
            else
            {
                iterators.Remove(iteratorId);
            }
            response.Add(controlArea, page);
        }

        private static bool Matches(XElement expression, XElement entity)
        {
            if (expression.Name == "LogicalExpression")
            {
                var operands = expression.Elements().Where(e => e.Name == "ComparisonExpression" || e.Name == "LogicalExpression");
                return (string)expression.Element("logicalOperator") == "or"
                    ? operands.Any(e => Matches(e, entity))
                    : operands.All(e => Matches(e, entity));
            }
            List<string> names = expression.Elements("attributeName").Select(e => (string)e).ToList();
            string left = Field(entity, names[0]);
            string right = names.Count > 1 ? Field(entity, names[1]) : ((string)expression.Element("instanceValue") ?? "");
            string comparison = (string)expression.Element("comparisonOperator");
            if (comparison == "like")
            {
                string pattern = "^" + Regex.Escape(right).Replace("%", ".*").Replace("_", ".").Replace("\\*", ".*").Replace("\\?", ".") + "$";
                return Regex.IsMatch(left, pattern);
            }
            decimal leftNumber, rightNumber;
            int order = decimal.TryParse(left, NumberStyles.Number, CultureInfo.InvariantCulture, out leftNumber)
                && decimal.TryParse(right, NumberStyles.Number, CultureInfo.InvariantCulture, out rightNumber)
                ? leftNumber.CompareTo(rightNumber) : string.CompareOrdinal(left, right);
            switch (comparison)
            {
                case "eq": return order == 0;
                case "ne": return order != 0;
                case "lt": return order < 0;
                case "le": return order <= 0;
                case "gt": return order > 0;
                case "ge": return order >= 0;
                default: throw new RefusedException("Unknown comparison operator '" + comparison + "'");
            }
        }

        private static string Field(XElement entity, string name)
        {
            return (string)entity.Element(name) ?? "";
        }

        private static XElement Key(XElement entity)
        {
            XElement key = entity == null ? null : entity.Elements().FirstOrDefault();
            if (key == null)
            {
                throw new RefusedException("The entity's key is missing");
            }
            return key;
        }

        private static XElement Find(List<XElement> store, XElement key)
        {
            return store.FirstOrDefault(e => e.Elements().First().Name == key.Name && e.Elements().First().Value == key.Value);
        }

        private static XElement Existing(string bdeName, List<XElement> store, XElement entity)
        {
            XElement key = Key(entity);
            XElement existing = Find(store, key);
            if (existing == null)
            {
                throw new RefusedException(string.Format("{0} {1} does not exist", bdeName, key.Value));
            }
            return existing;
        }
    }
}
