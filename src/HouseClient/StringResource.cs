/*
 * The messages the posters show the user.
 */
namespace HouseClient
{
    public class StringResource
    {
        public const string LoginErrorUser = "登录失败：用户名或密码错误";
        public const string FormError = "发布失败：网站未接受提交的内容";
    }
}
