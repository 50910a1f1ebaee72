/*
 * Plain data holder for one line's title and type strings.
 */
namespace EasyBinder
{
    internal class TimescheduleLine
    {
        public string Title { get; set; }

        public string Type { get; set; }
    }
}
