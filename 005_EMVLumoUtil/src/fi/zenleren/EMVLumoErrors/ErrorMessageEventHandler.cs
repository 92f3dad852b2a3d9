namespace fi.zenleren.EMVLumoErrors
{
    /// <summary>
    /// Reports an error of a class's function to the listeners.
    /// </summary>
    public delegate void ErrorMessageEventHandler(string className, string functionName, string errorMessage);
}
