/*
 * Declares the XML-serializable request and response shapes for the ptOpenLNInterface API, with
 * the XmlType names giving the element names used on the wire. Each item's content arrives as
 * base64 chunks tagged with a position, and ToStream joins them in position order into one
 * readable stream. Item IDs travel as a creation-date number and a sequence number, parsed from
 * the colon-separated text of a PrintItemID. LNItemInfo turns a received item into the program's
 * own PrintItem.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Dorveren.Cloud.Printing.LN
{
   /**********************************
    * ptOpenLNInterface API definitions
    **********************************/

   [XmlType("changePrintItemStatusResponse")]
   public class ChangePrintItemStatusResponse : LNResponse
   {
   }

   [XmlType("destroyTempFileRequest")]
   public class DestroyTempFileRequest : LNRequest
   {
      public string filename;
   }

   [XmlType("destroyTempFileResponse")]
   public class DestroyTempFileResponse : LNResponse
   {
   }

   [XmlType("getPrintersRequest")]
   public class GetPrintersRequest : LNRequest
   {
   }

   [XmlType("getPrintersResponse")]
   public class GetPrintersResponse : LNResponse
   {
      public PrinterInfo[] printerList;
   }

   [XmlType("changePrintItemStatusRequest")]
   public class ChangePrintItemStatusRequest : LNRequest
   {
      public LNItemInfo printItem;
   }

   [XmlType("getPrintItemFilenameRequest")]
   public class GetPrintItemFilenameRequest : LNRequest
   {
      public LNItemInfo printItem;
   }

   /// <summary>
   /// The class name says content, but the wire name is getPrintItemRequest; the response below
   /// follows the same pattern.
   /// </summary>
   [XmlType("getPrintItemRequest")]
   public class GetPrintItemContentRequest : LNRequest
   {
      public LNItemInfo printItem;
   }

   [XmlType("getPrintItemFilenameResponse")]
   public class GetPrintItemFilenameResponse : LNResponse
   {
      public LNItemInfo printItem;
   }

   [XmlType("getPrintItemResponse")]
   public class GetPrintItemContentResponse : LNResponse
   {
      public LNItemInfo printItem;
   }

   [XmlType("getPrintItemsRequest")]
   public class GetPrintItemsInfoRequest : LNRequest
   {
      public PrinterInfo[] printerList;
   }

   [XmlType("getPrintItemsResponse")]
   public class GetPrintItemsInfoResponse : LNResponse
   {
      public LNItemInfo[] printItems;
   }

   [XmlType("printItem")]
   public class LNItemInfo
   {
      public LNItemID id;
      public string filename;
      public string originalFilename;
      public LNFileString[] content;
      public string status;
      public PrinterInfo printer;
      public string failureReason;

      public PrintItem ToPrintItem()
      {
         return ToPrintItem(LNFileString.ToStream(this.content));
      }
      /// <summary>
      /// Filename is taken from originalFilename, not from filename. A null id makes the conversion
      /// throw NullReferenceException.
      /// </summary>
      public PrintItem ToPrintItem(System.IO.Stream contentStream)
      {
         return new PrintItem
         {
            Contents = contentStream,
            ID = this.id.ToPrintItemID(),
            Printer = printer.ToPrintDestination(),
            Status = ItemStatus.Get(this.status),
            Filename = this.originalFilename
         };
      }
   }

   public class LNItemID
   {
      public int creationdate;
      public int sequence;

      public LNItemID()
      {
      }
      /// <summary>
      /// Expects text like 1700:42, which gives creationdate 1700 and sequence 42; any parts after
      /// the second are ignored. A missing part, a non-numeric or out-of-range number, or a null ID
      /// is reported as ArgumentException.
      /// </summary>
      public LNItemID(PrintItemID id)
      {
         try
         {
            var parts = id.ID.Split(':');
            creationdate = Convert.ToInt32(parts[0]);
            sequence = Convert.ToInt32(parts[1]);
         }
         catch (Exception)
         {
            throw new ArgumentException("Invalid LN print item ID: " + id);
         }
      }
      public LNItemID(LNPrintItemID id)
      {
         creationdate = id.Timestamp;
         sequence = id.Sequence;
      }
      public PrintItemID ToPrintItemID()
      {
         return new LNPrintItemID(creationdate, sequence);
      }
   }

   [XmlType("fileString")]
   public class LNFileString
   {
      public string base64EncodedString;
      public int position;



      /// <summary>
      /// Chunks are keyed by position in a SortedDictionary, so their order in the array does not
      /// matter. A null array returns null and an empty array returns an empty stream. Duplicate
      /// positions make Add throw ArgumentException, and bad base64 throws FormatException.
      /// </summary>
      public static System.IO.Stream ToStream(LNFileString[] fileStrings)
      {
         if (fileStrings == null) return null;
         var dict = new SortedDictionary<int, byte[]>();
         var ms = new System.IO.MemoryStream();
         foreach (var fileString in fileStrings)
         {
            dict.Add(fileString.position, Convert.FromBase64String(fileString.base64EncodedString));
         }
         foreach (var part in dict.Values)
         {
            ms.Write(part, 0, part.Length);
         }
         // reset position so it can be read by client
         ms.Position = 0;
         return ms;
      }
   }
}
