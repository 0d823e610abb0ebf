/*
 * Gives dialog view models a shared close and OK flow: the view binds CloseWindowCommand and
 * OkCommand and passes the window as the command parameter. OK runs the overridable Ok, and CanOK
 * enables or disables the button; subclasses override these to add saving or selection state.
 */
using System.Windows.Input;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.WPF.Common;
using Window = System.Windows.Window;

namespace PellaRel.AddIn.Outlook.ViewModels
{
    public abstract class BaseWindowViewModel : BaseViewModel
    {
        public abstract string WindowCaption { get; }

        public ICommand CloseWindowCommand
        {
            get { return new RelayCommand<Window>(CloseWindow); }
        }

        public virtual ICommand OkCommand
        {
            get { return new RelayCommand<Window>(OkForCommand, CanOK); }
        }

        public BaseWindowViewModel() { }

        public BaseWindowViewModel(IModelFactory modelFactory)
            : base(modelFactory)
        {
        }

        protected virtual void CloseWindow(Window window)
        {
            window.Close();
        }

        private void OkForCommand(Window window)
        {
            Ok(window);
        }

        protected virtual bool Ok(Window window)
        {
            // DialogResult is set only on a visible window, so Ok still closes a window that isn't
            // being shown.
            if (window.IsVisible)
            {
                window.DialogResult = true;
            }
            window.Close();
            return true;
        }

        protected virtual bool CanOK(Window window)
        {
            return true;
        }
    }
}
