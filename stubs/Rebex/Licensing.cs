// Stand-in for Rebex.Licensing: keeps the key it is given; nothing checks it.
namespace Rebex
{
    public static class Licensing
    {
        public static string Key { private get; set; }
    }
}
