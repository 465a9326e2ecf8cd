// Stand-in for the resource id class that an Android build generates in the app's namespace.
namespace RalriVel
{
    public partial class Resource
    {
        public partial class Mipmap
        {
            public const int appicon = 0x7f0d0000;
        }
    }
}
