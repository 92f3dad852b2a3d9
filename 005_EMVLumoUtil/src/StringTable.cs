/*
 * Holds a static array of 252 strings that are looked up by id through StringDecoder, together
 * with a static Hashtable and a lock object. All members are static and the private constructor
 * allows no instances, so the first use of the type runs the field initializers once, in the order
 * they appear. Because the array is filled during that initialization, any exception thrown by a
 * GetString call surfaces as a TypeInitializationException, and the type stays unusable for the
 * rest of the application domain.
 */
using System.Collections;
using System.Text;

/// <summary>
/// Sealed, with only static members and a private constructor, so the class works purely as a
/// shared holder.
/// </summary>
internal sealed class StringTable
{
    /// <summary>
    /// Has no initializer, so it stays null until some code assigns it; callers must not assume it
    /// exists once the type is loaded.
    /// </summary>
    private static Hashtable table;
    /// <summary>
    /// Private, so no instances can be made.
    /// </summary>
    private StringTable()
    {
    }

    /// <summary>
    /// Filled once at type initialization with 252 entries, indexes 0 to 251, each from its own
    /// StringDecoder.GetString call with a negative id. All 252 calls run on first access to any
    /// member of StringTable, so that first access costs as much as the lookups combined, and later
    /// reads of the array cost nothing more. The order of ids here fixes the index at which each
    /// result is found, so inserting or removing an entry shifts every index after it.
    /// </summary>
    private static string[] strings = new string[] { 
        StringDecoder.GetString(-556848330), StringDecoder.GetString(-556848341), StringDecoder.GetString(-556848289), StringDecoder.GetString(-556848302), StringDecoder.GetString(-556848315), StringDecoder.GetString(-556848262), StringDecoder.GetString(-556848280), StringDecoder.GetString(-556848995), StringDecoder.GetString(-556849005), StringDecoder.GetString(-556849022), 
        StringDecoder.GetString(-556848970), StringDecoder.GetString(-556848987), StringDecoder.GetString(-556848934), StringDecoder.GetString(-556848946), StringDecoder.GetString(-556848957), StringDecoder.GetString(-556848912), StringDecoder.GetString(-556848922), StringDecoder.GetString(-556849126), StringDecoder.GetString(-556849138), StringDecoder.GetString(-556849150), 
        StringDecoder.GetString(-556849097), StringDecoder.GetString(-556849109), StringDecoder.GetString(-556849062), StringDecoder.GetString(-556849073), StringDecoder.GetString(-556849028), StringDecoder.GetString(-556849038), StringDecoder.GetString(-556849056), StringDecoder.GetString(-556848747), StringDecoder.GetString(-556848764), StringDecoder.GetString(-556848710), 
        StringDecoder.GetString(-556848721), StringDecoder.GetString(-556848676), StringDecoder.GetString(-556848686), StringDecoder.GetString(-556848703), StringDecoder.GetString(-556848656), StringDecoder.GetString(-556848665), StringDecoder.GetString(-556848874), StringDecoder.GetString(-556848891), StringDecoder.GetString(-556848844), StringDecoder.GetString(-556848854), 
        StringDecoder.GetString(-556848807), StringDecoder.GetString(-556848818), StringDecoder.GetString(-556848772), StringDecoder.GetString(-556848782), StringDecoder.GetString(-556848799), StringDecoder.GetString(-556847472), StringDecoder.GetString(-556847481), StringDecoder.GetString(-556847435), StringDecoder.GetString(-556847446), StringDecoder.GetString(-556847399), 
        StringDecoder.GetString(-556847416), StringDecoder.GetString(-556847362), StringDecoder.GetString(-556847373), StringDecoder.GetString(-556847385), StringDecoder.GetString(-556847594), StringDecoder.GetString(-556847611), StringDecoder.GetString(-556847564), StringDecoder.GetString(-556847574), StringDecoder.GetString(-556847527), StringDecoder.GetString(-556847538), 
        StringDecoder.GetString(-556847492), StringDecoder.GetString(-556847501), StringDecoder.GetString(-556847518), StringDecoder.GetString(-556847215), StringDecoder.GetString(-556847225), StringDecoder.GetString(-556847180), StringDecoder.GetString(-556847189), StringDecoder.GetString(-556847143), StringDecoder.GetString(-556847153), StringDecoder.GetString(-556847106), 
        StringDecoder.GetString(-556847123), StringDecoder.GetString(-556847133), StringDecoder.GetString(-556847342), StringDecoder.GetString(-556847353), StringDecoder.GetString(-556847307), StringDecoder.GetString(-556847317), StringDecoder.GetString(-556847270), StringDecoder.GetString(-556847287), StringDecoder.GetString(-556847240), StringDecoder.GetString(-556847250), 
        StringDecoder.GetString(-556847261), StringDecoder.GetString(-556847982), StringDecoder.GetString(-556847999), StringDecoder.GetString(-556847945), StringDecoder.GetString(-556847964), StringDecoder.GetString(-556847912), StringDecoder.GetString(-556847921), StringDecoder.GetString(-556847874), StringDecoder.GetString(-556847891), StringDecoder.GetString(-556847901), 
        StringDecoder.GetString(-556848110), StringDecoder.GetString(-556848121), StringDecoder.GetString(-556848074), StringDecoder.GetString(-556848091), StringDecoder.GetString(-556848044), StringDecoder.GetString(-556848053), StringDecoder.GetString(-556848007), StringDecoder.GetString(-556848018), StringDecoder.GetString(-556847715), StringDecoder.GetString(-556847725), 
        StringDecoder.GetString(-556847744), StringDecoder.GetString(-556847699), StringDecoder.GetString(-556847654), StringDecoder.GetString(-556847679), StringDecoder.GetString(-556847640), StringDecoder.GetString(-556847845), StringDecoder.GetString(-556847866), StringDecoder.GetString(-556847823), StringDecoder.GetString(-556847778), StringDecoder.GetString(-556847797), 
        StringDecoder.GetString(-556847754), StringDecoder.GetString(-556847773), StringDecoder.GetString(-556846456), StringDecoder.GetString(-556846415), StringDecoder.GetString(-556846372), StringDecoder.GetString(-556846387), StringDecoder.GetString(-556846342), StringDecoder.GetString(-556846363), StringDecoder.GetString(-556846574), StringDecoder.GetString(-556846535), 
        StringDecoder.GetString(-556846552), StringDecoder.GetString(-556846497), StringDecoder.GetString(-556846514), StringDecoder.GetString(-556846473), StringDecoder.GetString(-556846490), StringDecoder.GetString(-556846185), StringDecoder.GetString(-556846148), StringDecoder.GetString(-556846163), StringDecoder.GetString(-556846122), StringDecoder.GetString(-556846137), 
        StringDecoder.GetString(-556846096), StringDecoder.GetString(-556846111), StringDecoder.GetString(-556846322), StringDecoder.GetString(-556846277), StringDecoder.GetString(-556846298), StringDecoder.GetString(-556846253), StringDecoder.GetString(-556846216), StringDecoder.GetString(-556846239), StringDecoder.GetString(-556846964), StringDecoder.GetString(-556846915), 
        StringDecoder.GetString(-556846934), StringDecoder.GetString(-556846891), StringDecoder.GetString(-556846910), StringDecoder.GetString(-556846871), StringDecoder.GetString(-556847080), StringDecoder.GetString(-556847089), StringDecoder.GetString(-556847042), StringDecoder.GetString(-556847065), StringDecoder.GetString(-556847018), StringDecoder.GetString(-556847033), 
        StringDecoder.GetString(-556846994), StringDecoder.GetString(-556846693), StringDecoder.GetString(-556846716), StringDecoder.GetString(-556846675), StringDecoder.GetString(-556846626), StringDecoder.GetString(-556846641), StringDecoder.GetString(-556846600), StringDecoder.GetString(-556846619), StringDecoder.GetString(-556846840), StringDecoder.GetString(-556846795), 
        StringDecoder.GetString(-556846810), StringDecoder.GetString(-556846767), StringDecoder.GetString(-556846724), StringDecoder.GetString(-556846741), StringDecoder.GetString(-556845418), StringDecoder.GetString(-556845433), StringDecoder.GetString(-556845392), StringDecoder.GetString(-556845407), StringDecoder.GetString(-556845362), StringDecoder.GetString(-556845317), 
        StringDecoder.GetString(-556845344), StringDecoder.GetString(-556845555), StringDecoder.GetString(-556845510), StringDecoder.GetString(-556845529), StringDecoder.GetString(-556845492), StringDecoder.GetString(-556845447), StringDecoder.GetString(-556845472), StringDecoder.GetString(-556845169), StringDecoder.GetString(-556845126), StringDecoder.GetString(-556845151), 
        StringDecoder.GetString(-556845112), StringDecoder.GetString(-556845067), StringDecoder.GetString(-556845086), StringDecoder.GetString(-556845303), StringDecoder.GetString(-556845264), StringDecoder.GetString(-556845219), StringDecoder.GetString(-556845238), StringDecoder.GetString(-556845195), StringDecoder.GetString(-556845214), StringDecoder.GetString(-556845943), 
        StringDecoder.GetString(-556845900), StringDecoder.GetString(-556845919), StringDecoder.GetString(-556845878), StringDecoder.GetString(-556845835), StringDecoder.GetString(-556845856), StringDecoder.GetString(-556846061), StringDecoder.GetString(-556846018), StringDecoder.GetString(-556846039), StringDecoder.GetString(-556845994), StringDecoder.GetString(-556846015), 
        StringDecoder.GetString(-556845972), StringDecoder.GetString(-556845665), StringDecoder.GetString(-556845686), StringDecoder.GetString(-556845643), StringDecoder.GetString(-556845604), StringDecoder.GetString(-556845617), StringDecoder.GetString(-556845580), StringDecoder.GetString(-556845599), StringDecoder.GetString(-556845810), StringDecoder.GetString(-556845767), 
        StringDecoder.GetString(-556845786), StringDecoder.GetString(-556845739), StringDecoder.GetString(-556845760), StringDecoder.GetString(-556845711), StringDecoder.GetString(-556844386), StringDecoder.GetString(-556844411), StringDecoder.GetString(-556844366), StringDecoder.GetString(-556844323), StringDecoder.GetString(-556844342), StringDecoder.GetString(-556844293), 
        StringDecoder.GetString(-556844316), StringDecoder.GetString(-556844517), StringDecoder.GetString(-556844540), StringDecoder.GetString(-556844491), StringDecoder.GetString(-556844506), StringDecoder.GetString(-556844467), StringDecoder.GetString(-556844418), StringDecoder.GetString(-556844439), StringDecoder.GetString(-556844138), StringDecoder.GetString(-556844155), 
        StringDecoder.GetString(-556844110), StringDecoder.GetString(-556844127), StringDecoder.GetString(-556844080), StringDecoder.GetString(-556844095), StringDecoder.GetString(-556844046), StringDecoder.GetString(-556844259), StringDecoder.GetString(-556844280), StringDecoder.GetString(-556844229), StringDecoder.GetString(-556844256), StringDecoder.GetString(-556844209), 
        StringDecoder.GetString(-556844166), StringDecoder.GetString(-556844187), StringDecoder.GetString(-556844910), StringDecoder.GetString(-556844865), StringDecoder.GetString(-556844890), StringDecoder.GetString(-556844851), StringDecoder.GetString(-556844808), StringDecoder.GetString(-556844821), StringDecoder.GetString(-556845036), StringDecoder.GetString(-556845053), 
        StringDecoder.GetString(-556845016), StringDecoder.GetString(-556844969)
     };
    /// <summary>
    /// Created once, after strings has been filled, and shared by every caller in the process; any
    /// code that locks on it is serialized with all other code that locks on it.
    /// </summary>
    private static object syncRoot = new object();
}
