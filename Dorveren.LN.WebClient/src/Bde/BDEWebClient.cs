/*
 * Builds XML requests for named business-entity methods, sends them through an injected
 * IBDEProvider, and parses the XML replies into control, data and information areas. Each public
 * Execute method builds a ControlArea from the request data and calls the private
 * ExecuteMethodAsync. That method serializes the request into a memory stream, awaits the
 * provider, then parses the response stream. DataArea content goes to a DataAreaReceived callback,
 * which either fills a List<T> on the response or is supplied by the caller. List requests keep
 * fetching while the server returns a nonzero iterator id, and CancelList stops that loop through
 * a per-instance flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde
{
	public class BDEWebClient
	{
		public bool LocalTime { get; set; }
		public string MobileId { get; set; }

		/// <summary>
		/// Maps the empty prefix to the empty namespace so XmlSerializer leaves out the default xsi
		/// and xsd namespace declarations on serialized elements.
		/// </summary>
		static BDEWebClient()
		{
			s_emptyNamespace = new XmlSerializerNamespaces();
			s_emptyNamespace.Add("", "");
		}

		/// <summary>
		/// MobileId stays null until set, which makes CreateControlArea send Locn as -1.
		/// </summary>
		public BDEWebClient(IBDEProvider webClient)
		{
			this.m_webClient = webClient;
			this.LocalTime = false;
		}

		/// <summary>
		///		Show given Business Entity with input filter.
		/// </summary>
		/// <typeparam name="T">Type of the business entity.</typeparam>
		/// <param name="bdeData">Request data for.</param>
		/// <returns></returns>
		public async Task<BDEResponseData<T>> ExecuteShowAsync<T>(BDERequestData<T> bdeData)
		{
			return await ExecuteMethodAsync(bdeData, "Show");
		}

		/// <summary>
		///		Create with input business entity.
		/// </summary>
		/// <typeparam name="T">Type of the business entity.</typeparam>
		/// <param name="bdeData"></param>
		/// <returns></returns>
		public async Task<BDEResponseData<T>> ExecuteCreateAsync<T>(BDERequestData<T> bdeData)
		{
			return await ExecuteMethodAsync(bdeData, "Create");
		}

		/// <summary>
		///		Change with input business entity.
		/// </summary>
		/// <typeparam name="T">Type of the business entity.</typeparam>
		/// <param name="bdeData"></param>
		/// <returns></returns>
		public async Task<BDEResponseData<T>> ExecuteChangeAsync<T>(BDERequestData<T> bdeData)
		{
			return await ExecuteMethodAsync(bdeData, "Change");
		}

		/// <summary>
		///		Delete with input key field.
		/// </summary>
		/// <typeparam name="T">Type of the business entity.</typeparam>
		/// <param name="bdeData"></param>
		/// <returns></returns>
		public async Task<BDEResponseData<T>> ExecuteDeleteAsync<T>(BDERequestData<T> bdeData)
		{
			return await ExecuteMethodAsync(bdeData, "Delete");
		}

		/// <summary>
		///		Execute general methods
		/// </summary>
		/// <typeparam name="T">Type of the business entity.</typeparam>
		/// <param name="bdeData"></param>
		/// <param name="bdemethod"></param>
		/// <returns></returns>
		public async Task<BDEResponseData<T>> ExecuteMethodAsync<T>(BDERequestData<T> bdeData, string bdemethod)
		{
			// When DiscardResponseData is set, readCallback stays null, so
			// DeserializeSuccessResponse skips any DataArea and reads only the control and
			// information areas.
			DataAreaReceived readCallback = null;
			var controlArea = CreateControlArea(bdeData);
			
			var responseMessage = new BDEResponseData<T>();
			
			if (!bdeData.DiscardResponseData)
			{
				if (bdeData.DataAreaCallback != null)
				{
					readCallback = bdeData.DataAreaCallback;
				}
				else
				{
					// Each call replaces DataArea instead of appending, so if a reply holds
					// several DataArea elements, only the last one is kept.
					readCallback = (reader) => responseMessage.DataArea = this.DeserializeDataArea<T>(reader, typeof(T));
				}
			}
			
			var apiResult = await ExecuteMethodAsync(bdeData.BdeName, bdemethod, controlArea, bdeData.BdeModel, bdeData.DataArea, readCallback);
			// ErrorResult is copied only on failure, while InformationArea is copied in both
			// cases.
			if (!apiResult.IsSuccess)
				responseMessage.ErrorResult = apiResult.ErrorResult;
			responseMessage.InformationArea = apiResult.InformationArea;
			return responseMessage;
		}

		/// <summary>
		///		List with input filter.
		/// </summary>
		/// <typeparam name="T">Type of the business entity.</typeparam>
		/// <param name="bdeData"></param>
		/// <returns></returns>
		public async Task<BDEResponseData<T>> ExecuteListAsync<T>(BDERequestData<T> bdeData)
		{
			var responseMessage = new BDEResponseData<T>();

			// Unlike the single-call path, this callback builds the result across pages: the first
			// page creates the list and later pages AddRange into it. For example, pages of 250
			// and 100 objects give 350 items.
			DataAreaReceived readCallback = (reader) =>
			{
				var dataArea = this.DeserializeDataArea<T>(reader, typeof(T));
				if (responseMessage.DataArea == null)
				{
					responseMessage.DataArea = dataArea;
				}
				else
				{
					responseMessage.DataArea.AddRange(dataArea);
				}
			};

			var apiResult = await ExecuteRawListAsync(bdeData, readCallback);
			if (!apiResult.IsSuccess)
				responseMessage.ErrorResult = apiResult.ErrorResult;
			responseMessage.InformationArea = apiResult.InformationArea;
			return responseMessage;
		}


		/// <summary>
		/// Lists requests from server.
		/// </summary>
		/// <typeparam name="T"> Type of entity.</typeparam>
		/// <param name="bdeData"> Parameters of request.</param>
		/// <param name="dataAreaCallback">Callback used to handle readed data from webservice.</param>
		public async Task<BDEResponse> ExecuteRawListAsync<T>(BDERequestData<T> bdeData, DataAreaReceived dataAreaCallback)
		{
			var controlArea = CreateControlArea(bdeData);
			controlArea.MaxNumberOfObjects = bdeData.MaxNumberOfObjects;
			// A fetch size of 0 means unset and is sent as 250.
			controlArea.IteratorFetchSize = bdeData.IteratorFetchSize == 0 ? 250 : bdeData.IteratorFetchSize;
			// Clearing the flag here stops an earlier CancelList call from ending this list after
			// its first page.
			m_cancelList = false;
			BDEResponse response = await ExecuteMethodAsync(bdeData.BdeName, "List", controlArea, bdeData.BdeModel, bdeData.DataArea, dataAreaCallback);
			// Follow-up pages name the result set only by IteratorId, so the filter is dropped,
			// and the model and raw data area are sent as null.
			controlArea.Filter = null;
			// The loop stops on failure, a missing control area, iterator id 0, or cancellation.
			// The returned response is the last page's, so its error and InformationArea describe
			// only that page.
			while (response.IsSuccess && response.ControlArea != null && response.ControlArea.IteratorId != 0 && !m_cancelList)
			{
				controlArea.IteratorId = response.ControlArea.IteratorId;

				response = await ExecuteMethodAsync<object>(bdeData.BdeName, "List", controlArea, null, null, dataAreaCallback);
			}

			// On cancellation, if the server still holds an iterator, a clear request is sent. It
			// is not awaited, so this method returns without waiting for it.
			if (m_cancelList && response.ControlArea != null && response.ControlArea.IteratorId != 0)
			{
				doCancelListAsync(bdeData.BdeName,response.ControlArea.IteratorId);
			}

			return response;
		}


		/// <summary>
		/// Ask to cancel list-request.
		/// </summary>
		public void CancelList()
		{
			m_cancelList = true;
		}

		/// <summary>
		/// Sends a List request whose control area has only Locn -1, the iterator id and Paging
		/// "clear", and reads no data area.
		/// </summary>
		private async void doCancelListAsync(string bdeName, int iteratorId)
		{
			ControlArea controlArea = new ControlArea();
			controlArea.Locn = -1;
			controlArea.IteratorId = iteratorId;
			controlArea.Paging = "clear";

			await this.ExecuteMethodAsync<object>(bdeName, "List", controlArea, null, null, null);
		}

		/// <summary>
		/// Runs one round trip. The returned BDEResponse carries the parsed areas, or ErrorResult
		/// on failure. It is null when the provider returns null.
		/// </summary>
		private async Task<BDEResponse> ExecuteMethodAsync<T>(string bdename, string bdemethod, ControlArea controlArea, T inputDataArea, string rawDataArea, DataAreaReceived dataAreaCallback)
		{
			BDEResponse result = null;
			using (MemoryStream requestStream = new MemoryStream())
			{
				SerializeRequest<T>(requestStream, bdemethod, controlArea, inputDataArea, rawDataArea);
				// The provider must read the request from the start, after the writer has left the
				// position at the end.
				requestStream.Position = 0;

				result = await m_webClient.ExecuteBDEAsync(bdename, bdemethod, requestStream);
				if (result != null)
				{
					if (result.IsSuccess)
					{
						this.DeserializeSuccessResponse(result, dataAreaCallback);
					}
					else
					{
						this.DeserializeFailureResponse(result);
					}
				}
			}
			return result;
		}

		

		/// <summary>
		/// Writes a root element named after the method, for example ListRequest for "List". Inside
		/// it comes the ControlArea, then either rawDataArea written verbatim or the business
		/// object wrapped in a DataArea element. The raw text takes precedence when both are given.
		/// </summary>
		private void SerializeRequest<T>(Stream requestStream, string method, ControlArea controlArea, T businessObject, string rawDataArea)
		{
			using (XmlWriter writer = XmlWriter.Create(requestStream))
			{
				writer.WriteStartDocument();
				writer.WriteStartElement(method + "Request");
				if (controlArea != null)
				{
					var controlAreaSerializer = new XmlSerializer(typeof(ControlArea), "");
					controlAreaSerializer.Serialize(writer, controlArea, s_emptyNamespace);
				}
				if (rawDataArea != null)
				{
					writer.WriteRaw(rawDataArea);
				}
				else if (businessObject != null)
				{
					writer.WriteStartElement("DataArea");
					var dataAreaSerializer = new XmlSerializer(typeof(T), "");
					dataAreaSerializer.Serialize(writer, businessObject, s_emptyNamespace);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
		}

		private void DeserializeSuccessResponse(BDEResponse result, DataAreaReceived dataAreaCallback)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			// Fragment conformance lets the reply be read whether or not it has an XML
			// declaration.
			settings.ConformanceLevel = ConformanceLevel.Fragment;
			result.ResponseStream.Position = 0;
			using (XmlReader reader = XmlReader.Create(result.ResponseStream, settings))
			{
				if (reader.MoveToContent() == XmlNodeType.Element)
				{
					// Steps inside the root element so the loop visits its child areas.
					reader.ReadStartElement();
					while (!reader.EOF)
					{
						// Empty elements and non-element nodes are passed over with Read, so an
						// empty DataArea never reaches the callback. An area with no handler is
						// skipped when its subtree reader is disposed unread.
						if (reader.IsStartElement() && !reader.IsEmptyElement)
						{
							using (var dataReader = reader.ReadSubtree())
							{
								// Name is read from the outer reader before dataReader advances,
								// so it still names the area's start element.
								if (reader.Name == "ControlArea")
								{
									result.ControlArea = this.DeserializeControlArea(dataReader);
								}
								else if (reader.Name == "DataArea" && dataAreaCallback != null)
								{
									dataAreaCallback(dataReader);
								}
								else if (reader.Name == "InformationArea")
								{
									result.InformationArea = this.DeserializeInformationArea(dataReader);
								}
							}
						}
						else
						{
							reader.Read();
						}
					}
				}
			}
		}

		private void DeserializeFailureResponse(BDEResponse result)
		{
			XmlSerializer errorSerializer = new XmlSerializer(typeof(ResultMessage));
			result.ResponseStream.Position = 0;
			// A failure reply is read from the start of the stream as a single ResultMessage
			// document.
			result.ErrorResult = errorSerializer.Deserialize(result.ResponseStream) as ResultMessage;
		}

		private ControlArea DeserializeControlArea(XmlReader reader)
		{
			XmlSerializer controlAreaSerializer = new XmlSerializer(typeof(ControlArea));
			return controlAreaSerializer.Deserialize(reader) as ControlArea;
		}

		private InformationArea DeserializeInformationArea(XmlReader reader)
		{
			XmlSerializer informationAreaSerializer = new XmlSerializer(typeof(InformationArea));
			return informationAreaSerializer.Deserialize(reader) as InformationArea;
		}

		/// <summary>
		/// Receives the DataArea subtree reader and deserializes each child element as the given
		/// type, casting it to T and dropping nulls. IsEmptyElement is captured before
		/// ReadStartElement moves the reader off the start tag. The reader passed in is disposed
		/// here.
		/// </summary>
		private List<T> DeserializeDataArea<T>(XmlReader reader, Type type)
		{
			List<T> response = new List<T>();
			XmlSerializer dataAreaSerializer = new XmlSerializer(type);
			bool isEmpty = reader.IsEmptyElement;
			reader.ReadStartElement();

			if (!isEmpty)
			{
				while (!reader.EOF)
				{
					if (reader.IsStartElement())
					{
						T dataArea = (T)dataAreaSerializer.Deserialize(reader.ReadSubtree());
						if (dataArea != null)
						{
							response.Add(dataArea);
						}
					}
					else
					{
						reader.Read();
					}
				}
			}

			reader.Dispose();

			return response;
		}

		/// <summary>
		/// Copies LocalTime, the filter wrapped in a Filter element, the selection attributes and
		/// the processing scope. MobileId and Locn are sent together only when MobileId is set and
		/// Locn is not -1. For example, a null MobileId with Locn 5 sends Locn -1 and no MobileId.
		/// </summary>
		private ControlArea CreateControlArea<T>(BDERequestData<T> bdeData)
		{
			var controlArea = new ControlArea();
			controlArea.LocalTime = this.LocalTime;
			if (bdeData.Filter != null)
			{
				controlArea.Filter = new Filter();
				controlArea.Filter.Expression = bdeData.Filter;
			}
			controlArea.SelectionAttributes = bdeData.SelectionAttributes;
			controlArea.ProcessingScope = bdeData.ProcessingScope;

			if (this.MobileId != null && bdeData.Locn != -1)
			{
				controlArea.MobileId = this.MobileId;
				controlArea.Locn = bdeData.Locn;
			}
			else
			{
				controlArea.Locn = -1;
			}

			return controlArea;
		}

		#region static things
		/// <summary>
		/// Set once in the static constructor and shared by every serializer call.
		/// </summary>
		private static XmlSerializerNamespaces s_emptyNamespace;
		#endregion

		#region Global vars
		private IBDEProvider m_webClient;
		/// <summary>
		/// Set by CancelList, cleared at the start of each ExecuteRawListAsync, and checked between
		/// list pages.
		/// </summary>
		private bool m_cancelList;
		#endregion
	}

}
