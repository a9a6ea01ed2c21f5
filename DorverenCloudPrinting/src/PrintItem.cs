/*
 * Data carried for one print job: its id, destination, status, file name and content stream.
 * ItemStatus is a fixed set of named status objects, one per text value, that can be compared by
 * reference and looked up from their text. PrintItemID wraps an id string with value equality so
 * that ids can serve as dictionary keys.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dorveren.Cloud.Printing
{
    public class PrintItem
    {
        public PrintItemID ID;
        public PrintDestination Printer;
        public ItemStatus Status;

        public string Filename;
        public Stream Contents;
    }

    public class ItemStatus
    {
        /// <summary>
        /// Must stay above the status fields, because static initializers run in textual order and
        /// AddItemStatus needs this map to exist.
        /// </summary>
        private static Dictionary<string, ItemStatus> values = new Dictionary<string, ItemStatus>();
        
        public static ItemStatus New = AddItemStatus("new");
        public static ItemStatus InProgress = AddItemStatus("in.progress");
        public static ItemStatus Done = AddItemStatus("done");
        public static ItemStatus Failed = AddItemStatus("failed");

        private string description;

        public string Description
        { get { return description; } }

        private static ItemStatus AddItemStatus(string description)
        {
            ItemStatus status = new ItemStatus(description);
            values.Add(description, status);
            return status;
        }
        private ItemStatus(string description)
        {
            this.description = description;
        }

        /// <summary>
        /// Lookup is exact and case-sensitive: "done" returns Done, while "Done", an unknown text
        /// or null returns null.
        /// </summary>
        public static ItemStatus Get(string description)
        {
            if (description != null && values.ContainsKey(description))
            {
                return values[description];
            }
            return null;
        }

        public override string ToString()
        {
            return description;
        }
    }

    /// <summary>
    /// Id of a PrintItem
    /// </summary>
    public class PrintItemID
    {
        protected string id;

        public string ID
        { get { return id; } }

        public PrintItemID(string id)
        { this.id = id; }

        /// <summary>
        /// Two ids are equal when their strings match ordinally or both are null. An object of any
        /// other type, or null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            PrintItemID otherID = obj as PrintItemID;
            if (otherID != null)
            {
                if (this.ID == null)
                {
                    // ID is null, so both are equal only if ID is null
                    return otherID.ID == null;
                }
                // both are not null, so check if both are equal
                return this.ID.Equals(otherID.ID);
            }
            return false;
        }

        public override int GetHashCode()
        {
            if (this.ID != null)
            { return this.ID.GetHashCode(); }
            // All null ids are equal, so they share one hash code.
            return 0;
        }

        public override string ToString()
        { return id; }
    }

}
