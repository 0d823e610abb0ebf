/*
 * Code-behind for an options dialog. It adapts the layout for the web version, mirrors the
 * password between the PasswordBox and the view model, and lets the user pick a default database
 * from a context menu. Clicking the default-database label disables the window and runs the view
 * model's FillMultiDbSelectorCommand in a task. Back on the UI thread, it re-enables the window
 * and either shows an error or builds menu items from the selector's Databases dictionary. The
 * view model is reached through dynamic, so its members are resolved only at run time.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PellaRel.Addin.Outlook.Common;
using PellaRel.WPF.Common;
using log4net;
using PellaRel.Addin.Outlook.Common.Utils;

namespace PellaRel.Addin.Outlook.GUI.Views
{
    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
    public partial class OptionsWindow
    {
        /// <summary>
        /// One logger is shared by all instances of this window, named after the declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public OptionsWindow()
        {
            InitializeComponent();

            // In the web version the login is an email address and no server URL is entered. The
            // URL row and Test button are hidden, and the fixed heights are reduced to match.
            if (Settings.IsWebVersion)
            {
                lblLogin.Content = "Email:";
                lblServerUrl.Visibility = Visibility.Collapsed;
                edtServerUrl.Visibility = Visibility.Collapsed;
                rowConnectTo.Height = new GridLength(0);
                gbUserSyncing.Height = 120;                
                Height = 670;
                btnTest.Visibility = Visibility.Collapsed;
            }

            WPFUtils.OptimizateRender(this);
        }

        /// <summary>
        /// A PasswordBox can't be bound, so the view model's Password is copied in when the window
        /// opens and copied back on every change.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The dynamic access throws at run time if the DataContext has no Password member. The
            // error is only logged, so the window still opens with an empty box.
            try
            {
                crmPasswordBox.Password = ((dynamic)DataContext).Password;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        private void crmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((dynamic)DataContext).Password = crmPasswordBox.Password;
        }

        /// <summary>
        /// Dims and disables the window with a wait cursor while the database list loads. Every
        /// path through the continuation, including a failed load, restores it.
        /// </summary>
        private void lblDefaultDatabase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Opacity = 0.75;
                IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;

                // Settings is read here on the UI thread, before the task starts, and the
                // continuation then uses this captured value.
                var settings = ((dynamic)DataContext).Settings;

                // The continuation is scheduled on the UI synchronization context, so it can
                // safely touch Opacity, IsEnabled and the context menu.
                ShowDefaultDatabases().ContinueWith(t =>
                {
                    try
                    {
                        string userMessage = string.Empty;

                        // A fault yields a message built from the aggregate exception. Otherwise
                        // the result is ShowDefaultDatabases' string, which is empty on success.
                        if (t.IsFaulted)
                        {
                            userMessage = ExceptionHelper.ProcessAggregationException(t.Exception);
                        }
                        else
                        {
                            userMessage = t.Result;
                        }

                        // The window is restored before any message box, so it is usable again
                        // even when an error is reported.
                        Opacity = 1;
                        IsEnabled = true;
                        Mouse.OverrideCursor = null;

                        if (!string.IsNullOrEmpty(userMessage))
                        {
                            MessageBox.Show(userMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                            return;
                        }

                        var multiDbInfo = settings.MultiDbSelector.Databases as Dictionary<Guid, string>;

                        defaultDatabasesContextMenu.Items.Clear();

                        // With no databases the menu stays cleared and closed, and the user is
                        // told why.
                        if (multiDbInfo.Count == 0)
                        {
                            MessageBox.Show("DataService is not configured for working in multi-db mode, or the entered user does not have any assigned database", "Multi DB", MessageBoxButton.OK, MessageBoxImage.Error);

                            return;
                        }

                        // Each menu item keeps its Guid/name pair as DataContext, and
                        // menuItem_Click reads it back.
                        foreach (var d in multiDbInfo)
                        {
                            MenuItem item = new MenuItem();
                            item.DataContext = d;
                            item.Header = d.Value;
                            item.Click += menuItem_Click;

                            defaultDatabasesContextMenu.Items.Add(item);
                        }

                        defaultDatabasesContextMenu.IsOpen = true;
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }

                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());

            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Stores the clicked item's pair as the default database. A null sender clears the default
        /// instead.
        /// </summary>
        private void menuItem_Click(object sender, RoutedEventArgs e)
        {
            dynamic dataContext = DataContext;

            if (sender != null)
            {
                dataContext.Settings.MultiDbSelector.DefaultDatabase = (KeyValuePair<Guid, string>)(sender as MenuItem).DataContext;
            }
            else
            {
                dataContext.Settings.MultiDbSelector.DefaultDatabase = null;
            }
        }
        
        /// <summary>
        /// Runs the fill command inside a task. It returns an empty string on success, or the
        /// exception message when the command throws.
        /// </summary>
        private Task<string> ShowDefaultDatabases()
        {
            ICommand testCommand = ((dynamic)DataContext).FillMultiDbSelectorCommand;

            return Task.Factory.StartNew(() =>
            {
                string userMessage = string.Empty;

                try
                {
                    testCommand.Execute(null);
                }
                catch (Exception ex)
                {
                    log.Error(ex);

                    userMessage = ex.Message;
                }

                return userMessage;
            });
        }
    }
}
