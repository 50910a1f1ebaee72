/*
 * Plain data holder pairing a heading string with one line string.
 */
namespace EasyBinder
{
    internal class Timeschedule
    {
        public string Heading { get; set; }

        public string Line { get; set; }
    }
}
