/*
 * The signed-in agent and the accounts the posters log in with. The start sets CurrentUser from
 * its settings file before any poster runs.
 */
namespace HouseClient
{
    public class HouseGlobal
    {
        public static HouseUser CurrentUser { get; set; } = new HouseUser();
    }

    public class HouseUser
    {
        public string City { get; set; }
        public string CityArea { get; set; }
        public string MobileNo { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// The agent's account on one site.
    /// </summary>
    public class SiteUser
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
