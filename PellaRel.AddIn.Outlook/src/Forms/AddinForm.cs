/*
 * Base Outlook form that hosts a WPF element and binds it to a view model from the add-in
 * controller, picked by whether the form belongs to an explorer or an inspector. IsVisible records
 * the wanted visibility and shows or hides the form, and the before-show handler re-applies it. On
 * close, the view model is removed from the controller's cache.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using AddinExpress.OL;
using PellaRel.AddIn.Outlook.ViewModels;
using log4net;
using System.Windows.Forms.Integration;
using System.Windows;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;

namespace PellaRel.AddIn.Outlook.Forms
{
  partial class AddinForm : ADXOlForm
  {
    protected static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Copied from the static DefaultIsVisible when each instance is created, so a later change to
    /// the default only affects new forms.
    /// </summary>
    protected bool isVisible = DefaultIsVisible;

    public static bool DefaultIsVisible = false;

    public UIElement EmbeddedElement
    {
      get
      {
        return elementHost.Child;
      }
      set
      {
        elementHost.Child = value;
      }
    }

    private BaseViewModel viewModel;

    public BaseViewModel ViewModel
    {
      get
      {
        return viewModel;
      }
      set
      {
        // EmbeddedElement must be a FrameworkElement here; otherwise the cast yields null and
        // setting DataContext throws.
        viewModel = value;
        (EmbeddedElement as FrameworkElement).DataContext = viewModel;
      }
    }

    public bool IsVisible
    {
      get
      {
        return isVisible;
      }

      set
      {
        isVisible = value;

        if (isVisible)
        {
          Show();
        }
        else
        {
          Hide();
        }
      }
    }

    public AddinForm()
    {
      InitializeComponent();
    }

    public bool RefreshLoadDataInViewModelForInspector(Object inspector)
    {
      bool isRefreshed = false;
      // Reference comparison, so only the form bound to that exact inspector object reloads.
      if (inspector == InspectorObj)
      {
        isRefreshed = true;
        LoadDataInViewModel();
      }

      return isRefreshed;
    }

    public void LoadDataInViewModel()
    {
      try
      {
        if (ExplorerObj != null)
        {
          ViewModel = (AddinModule as AddinModule).Controller.RegisterViewModelForExplorer();
        }
        else if (InspectorObj != null)
        {
          ViewModel = (AddinModule as AddinModule).Controller.RegisterViewModelForInspector(InspectorObj as Inspector);
        }
      }
      catch (Exception ex)
      {
        log.Error(ex);
      }
    }

    private void AddinForm_ADXBeforeFormShow()
    {
      try
      {
        if (IsDisposed == false)
        {
          if (Visible != isVisible)
          {
            // Runs only when the two differ, so this sets Visible to isVisible: wanted true with
            // Visible false gives true, and wanted false with Visible true gives false.
            Visible = IsVisible && !Visible;
          }
        }
      }
      catch (Exception ex)
      {
        log.Error(ex);
      }
    }

    private void AddinForm_FormClosed(object sender, FormClosedEventArgs e)
    {
      try
      {
        (AddinModule as AddinModule).Controller.ViewModelCache.RemoveViewModel(ViewModel);
      }
      catch (Exception ex)
      {
        log.Error(ex);
      }
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      LoadDataInViewModel();
    }
  }
}
