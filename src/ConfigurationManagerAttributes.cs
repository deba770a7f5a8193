/*
 * Tag object attached to BepInEx config descriptions; every field is nullable.
 */
namespace BeastTribesFixesMod
{
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public int?  Order;

        public bool? IsAdvanced;
    }
}
