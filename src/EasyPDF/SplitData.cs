using System.ComponentModel;

namespace EasyPDF
{
    /// <summary>
    /// One part of a split: its pages (a page list such as "1-3,6") and the name of the file it is written to.
    /// </summary>
    public class SplitData : INotifyPropertyChanged
    {
        private string pagelist;
        private string resultingFilename;
        private string statusString;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Pagelist
        {
            get => pagelist;
            set { pagelist = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Pagelist))); }
        }

        public string ResultingFilename
        {
            get => resultingFilename;
            set { resultingFilename = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ResultingFilename))); }
        }

        public string StatusString
        {
            get => statusString;
            set { statusString = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusString))); }
        }
    }
}
