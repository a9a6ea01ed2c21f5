/*
 * Message pair that sends a list of printers to LN. The response carries only the inherited
 * errormessage.
 */
using Dorveren.Cloud.Printing.Utils;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Dorveren.Cloud.Printing.LN
{
  /**
   * 
   *  Request: uploadPrintersRequest
   * 
   */
  [XmlType("uploadPrintersRequest")]
  public class UploadPrintersRequest : LNRequest
  {
    public PrinterInfo[] printerList;
  }

  /**
   * 
   *  Response: uploadPrintersResponse
   * 
   */
  [XmlType("uploadPrintersResponse")]
  public class UploadPrintersResponse : LNResponse
  {
  }
}
