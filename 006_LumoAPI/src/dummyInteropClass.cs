/*
 * Empty class that publishes ILumoAPIEvents as a COM event source.
 */
using System.Runtime.InteropServices;

namespace LumoAPI {
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(ILumoAPIEvents))]
    public class dummyInteropClass { }
}
