using EasyPDF;
using PDFPlusPlus.InterProcessCommunication;
using System.ComponentModel;
using System.Windows.Input;

namespace PDFPlusPlus.ViewModels
{
    /// <summary>
    /// What the tools' view models share: change notification, the Britetro hand-over and the
    /// sender of the files they work on.
    /// </summary>
    public class PDFBaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool _savetobritetro;

        /// <summary>
        /// The reference of the case in Britetro that the files came from; null when none.
        /// </summary>
        public string sendersReference;

        public PDFBaseViewModel()
        {
            BritetroCommunication.OnAvailabilityUpdate += (sender, e) => OnPropertyChanged(nameof(BritetroEnabled));
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        protected Configuration config => Configuration.Instance;

        /// <summary>
        /// Deliver the result to Britetro instead of saving it here.
        /// </summary>
        public virtual bool SaveToBritetro
        {
            get => _savetobritetro;
            set
            {
                _savetobritetro = value;
                OnPropertyChanged(nameof(SaveToBritetro));
            }
        }

        public bool BritetroEnabled => BritetroCommunication.IsBritetroAvailable();

        public ICommand AskBritetroForFilesCommand { get; protected set; }

        public string SenderProcessName { get; set; }

        public string PageInformation { get; protected set; }

        public int PageNumberOffset { get; set; }
    }
}
