/*
 * Holds the state of one update pass for MainWindow to bind, and each setter passes its backing
 * field by reference to the base class's OnPropertyChanged. UpdateService writes the progress,
 * status text, error message and retry count into it as it downloads, verifies and installs.
 */
using TorroRia.Sdk;

namespace TorroRia.Update
{
    /// <summary>
    /// The state of one update pass, bound by MainWindow and written by the update service
    /// </summary>
    public class InstallerUpdateViewModel : NotifyPropertyChanged
    {
        private InstallerModel _installerModel;
        private string _description;
        private string _errorMessage;
        private bool _updateError;
        private bool _isNetError;
        private bool _isOtherError;
        /// <summary>
        /// A percentage from 0 to 100, set from the downloaded byte count, from a timer that creeps
        /// up to 90, and in fixed steps of 70, 80, 95 and 100.
        /// </summary>
        private int _downloadProgress;
        private long _totalSize;
        /// <summary>
        /// Counts failed download or verify attempts; DownloadAndCheckAsync gives up once it passes
        /// 3 and never resets it.
        /// </summary>
        private int _retryTime;

        public InstallerModel InstallerModel
        {
            get => _installerModel;
            set => OnPropertyChanged(ref _installerModel, value);
        }

        public string Description
        {
            get => _description;
            set => OnPropertyChanged(ref _description, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => OnPropertyChanged(ref _errorMessage, value);
        }

        public bool UpdateError
        {
            get => _updateError;
            set => OnPropertyChanged(ref _updateError, value);
        }

        public bool IsNetError
        {
            get => _isNetError;
            set => OnPropertyChanged(ref _isNetError, value);
        }

        public bool IsOtherError
        {
            get => _isOtherError;
            set => OnPropertyChanged(ref _isOtherError, value);
        }

        public int DownloadProgress
        {
            get => _downloadProgress;
            set => OnPropertyChanged(ref _downloadProgress, value);
        }

        public long TotalSize
        {
            get => _totalSize;
            set => OnPropertyChanged(ref _totalSize, value);
        }

        public int RetryTime
        {
            get => _retryTime;
            set => OnPropertyChanged(ref _retryTime, value);
        }
    }
}
