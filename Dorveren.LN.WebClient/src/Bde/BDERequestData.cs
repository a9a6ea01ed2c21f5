using System.Collections.Generic;

namespace Dorveren.LN.WebClient.Bde
{
    /// <summary>
    ///     Class containing all the configuration settings for executing a BDE request.
    /// </summary>
    /// <typeparam name="T">The type synthesized by a BDE.</typeparam>
    public class BDERequestData<T>
    {
        /// <summary>
        ///     Gets or sets the maximum number of objects retrieved per request (fetch size).
        /// </summary>
        public int MaxNumberOfObjects { get; set; }

        /// <summary>
        ///     Gets or sets the <see cref="int"/> for configuring the iterator fetch size, to help prevent timeouts.
        /// </summary>
        public int IteratorFetchSize { get; set; }

        /// <summary>
        ///     Gets the name of the BDE object to execute on the server.
        /// </summary>
        public string BdeName { get; private set; }

        /// <summary>
        ///     Gets or sets the BDE model data, which defines actionType and more.
        /// </summary>
        public T BdeModel { get; set; }

        /// <summary>
        /// Starts at -1 so a request built without setting Locn carries -1.
        /// </summary>
        private int locn = -1;

        /// <summary>
        ///     Gets or sets the locn (aka datalink) value for this request.
        /// </summary>
        public int Locn
        {
            // Plain pass-through; no range check, so any int, including -1, is returned as stored.
            get
            {
                return locn;
            }
            set
            {
                // Any value is accepted unchanged; nothing here rejects negatives or resets to -1.
                locn = value;
            }
        }

        /// <summary>
        ///     Gets or sets the name of the datalink/comma within the BDE to target.
        /// </summary>
        public string DataArea { get; set; }

        /// <summary>
        ///     Gets or sets the filter sent to an iterator-based BDE context.
        /// </summary>
        public BDEExpression Filter { get; set; }

        /// <summary>
        ///     Gets or sets the selection attributes sent to an iterator-based BDE context.
        /// </summary>
        public List<string> SelectionAttributes { get; set; }

        /// <summary>
        ///     Gets or sets the process scope sent to an iterator-based BDE context.
        /// </summary>
        public ProcessingScope ProcessingScope { get; set; }

        /// <summary>
        ///     Gets or sets whether or not to discard data in the call back, for simply reading the server's status.
        /// </summary>
        public bool DiscardResponseData { get; set; }

        /// <summary>
        ///     Gets or sets the delegate called while processing each data area (datalink/comma/master/set) returned
        ///     by the BDE. <see cref="DataAreaReceived" />
        /// </summary>
        public DataAreaReceived DataAreaCallback { get; set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="BDERequestData{T}" />
        /// class and sets default values.
        /// </summary>
        /// <param name="bdeName">Name of the BDE.</param>
        public BDERequestData(string bdeName)
        {
            // Stored as given with no null or empty check; it cannot be changed after
            // construction.
            BdeName = bdeName;
        }

        /// <summary>
        ///     Adds an array of selection attributes to the existing list.
        /// </summary>
        /// <param name="attributes">Attributes.</param>
        public void AddSelectionAttributes(params string[] attributes)
        {
            // Creates the list lazily, so SelectionAttributes stays null until the first add or an
            // explicit set.
            if (SelectionAttributes == null)
            {
                SelectionAttributes = new List<string>();
            }
            // Appends in the given order and keeps duplicates; an empty call still leaves an empty
            // list in place. A null array throws when enumerated.
            foreach(var attribute in attributes)
            {
                SelectionAttributes.Add(attribute);
            }
        }
    }
}
