/*
 * Classifies a startup entry as missing when absent, owned only for a string value exactly equal
 * under ordinal comparison to the expected one, and foreign otherwise.
 */
namespace Calrobex;

static class StartupValueDescriptor
{
    public static StartupRegistration Classify(bool exists,StartupValueKind kind,
        object?value,string expected)=>!exists?StartupRegistration.Missing
        :kind==StartupValueKind.String&&value is string actual&&
            string.Equals(actual,expected,StringComparison.Ordinal)
            ?StartupRegistration.Owned:StartupRegistration.Foreign;
}
