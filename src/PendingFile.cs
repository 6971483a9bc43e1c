/*
 * Plain data holder: three settable strings, all null until assigned.
 */
namespace ZpLauncher
{
    public class PendingFile
    {
        public string Source { get; set; }
        public string Name { get; set; }
        public string Target { get; set; }
    }
}
