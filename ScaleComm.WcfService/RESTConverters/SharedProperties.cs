/*
 * Exposes a fixed comma as the shared character for splitting parameters.
 */
namespace ScaleComm.WcfService.RESTConverters
{
    public class SharedProperties
    {
        public static char ParameterSplitCharacter
        {
            get { return ','; }
        }
    }
}
