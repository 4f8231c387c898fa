/*
 * Declares a class with no members; it holds no state and provides no methods.
 */
namespace SydaRen.CommonComponents.Licensing
{
    public class LicenseChecker
    {
    }
}
