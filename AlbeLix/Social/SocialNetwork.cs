/*
 * Lists four social networks, which take the default values 0 to 3 in declaration order.
 */
using System.Windows.Forms;

namespace AlbeLix.Social
{
    public enum SocialNetwork
    {
        Facebook,
        Twitter,
        GooglePlus,
        Tumblr
    }
}
