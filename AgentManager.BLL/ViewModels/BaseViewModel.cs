/*
 * Provides PropertyChanged notification; CallerMemberName supplies the calling member's name when
 * none is passed, and nothing is raised without subscribers.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AgentManager.BLL.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string property = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
