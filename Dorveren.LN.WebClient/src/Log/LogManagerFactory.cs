namespace Dorveren.LN.WebClient.Log
{
    /// <summary>
    /// <para>This is a singleton that is used to retrieve Loggers for given types. Either 
    /// use an instance of this class (or an implementation of ILogManager). </para>
    /// <para>
    /// Calling LogManager.GetLogger&lt;SomeClass&gt;() will return an ILogger instance 
    /// based on your LogManager factory implementation bound to SomeClass, which you 
    /// can then use to log messages.
    /// You can use this in a number of ways:
    /// 1. Create a public static variable of the logger bound to your class<br/>
    /// 2. Create a private readonly variable of the logger bound to your class<br/>
    /// 3. Create a public field/variable to assign the logger to when you need to<br/>
    /// 4. Assign it to a local variable if you need is for one shot encapsulated logging.<br/>
    /// </para>
    /// </summary>
    public static class LogManagerFactory
    {
        /// <summary>
        /// Starts as a NullLogManager so loggers can be obtained and used before the host plugs in
        /// its own manager.
        /// </summary>
        private static ILogManager m_logManager = new NullLogManager();
        public static ILogManager LogManager
        {
            get { return m_logManager; }
            // The value is stored as given with no null check; a null here makes later GetLogger
            // calls fail. Loggers already obtained keep their old manager's behaviour.
            set { m_logManager = value; }
        }
    }
}
