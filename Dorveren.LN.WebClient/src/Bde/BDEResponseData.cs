/*
 * Holds one decoded response; success means no ErrorResult was set, and BdeModel returns the first
 * DataArea item.
 */
using System.Collections.Generic;

namespace Dorveren.LN.WebClient.Bde
{
    public class BDEResponseData<T>
    {
        public bool IsSuccess { get { return ErrorResult == null; } }
        public ControlArea ControlArea { get; set; }
        public List<T> DataArea { get; set; }
        public T BdeModel
        {
            get
            {
                // A null or empty DataArea yields default(T), which is null for reference types.
                if (DataArea != null && DataArea.Count > 0)
                    return DataArea[0];
                return default(T);
            }
        }
        public InformationArea InformationArea { get; set; }

        public ResultMessage ErrorResult { get; set; }
    }
}
