namespace Drameza.Helpers
{
    public static class Version
    {
        public static int id = 1;
        public static string name = "1.0";
    }

    /// <summary>
    /// The version check's answer; JavaScriptSerializer fills these by their JSON keys.
    /// </summary>
    public class IVersion
    {
        public string version { get; set; }
        public string published { get; set; }
    }
}
