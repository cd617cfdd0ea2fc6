/*
 * Turns each WorkspaceInfo into a bindable row for a workspace list. A row whose id matches a
 * given selected id is marked with a check. One of three icons is chosen by comparing the id with
 * the installed workspace id and with the fixed id 00000000. The WorkspaceList control itself only
 * loads its XAML.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

#pragma warning disable 1591

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    internal class WSInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool _Enabled = true;
        public bool Enabled { get { return _Enabled; } set { SetProperty(ref _Enabled, value); } }

        public string Id { get; set; }

        private string _DisplayName = "";
        public string DisplayName { get { return _DisplayName; } set { SetProperty(ref _DisplayName, value); } }

        public Visibility _CheckVisibility = Visibility.Hidden;
        public Visibility CheckVisibility { get { return _CheckVisibility; } set { SetProperty(ref _CheckVisibility, value); } }

        /// <summary>
        /// These icon properties are plain auto-properties that raise no PropertyChanged, so
        /// changing them after binding does not update the view.
        /// </summary>
        public Visibility Icon_InstallVisibility { get; set; }
        public Visibility Icon_WorkplaceVisibility { get; set; }
        public Visibility Icon_CloudVisibility { get; set; }

        /// <summary>
        /// selectedId drives only the check mark; the icon comes from
        /// InitResult.SelectedWorkspaceId.
        /// </summary>
        public WSInfo(WorkspaceInfo wsi, string selectedId)
        {
            try
            {
                this.Enabled = true;
                this.Id = wsi.Id;
                this.DisplayName = wsi.DisplayName;

                // The comparison ignores case, so "abc" and "ABC" count as the same workspace.
                if (string.Compare(wsi.Id, selectedId, true) == 0)
                {
                    this.CheckVisibility = Visibility.Visible; //check マーク表示
                }
                else
                {
                    this.CheckVisibility = Visibility.Hidden;
                }

                // Adjust Visibility with InitResult.SelectedWorkspaceId = installed workspace id
                if (string.Compare(this.Id, InitResult.SelectedWorkspaceId, true) == 0)
                {
                    // Installed
                    this.Icon_InstallVisibility = Visibility.Visible;
                    this.Icon_WorkplaceVisibility = Visibility.Hidden;
                    this.Icon_CloudVisibility = Visibility.Hidden;
                }
                else if (string.Compare(this.Id, "00000000", true) == 0)
                {
                    // Cloud
                    this.Icon_InstallVisibility = Visibility.Hidden;
                    // Reached only when the id is not the installed one, so an installed workspace
                    // with id 00000000 shows the install icon, not the cloud icon.
                    this.Icon_WorkplaceVisibility = Visibility.Hidden;
                    this.Icon_CloudVisibility = Visibility.Visible;
                }
                else
                {
                    // OnPremise
                    this.Icon_InstallVisibility = Visibility.Hidden;
                    this.Icon_WorkplaceVisibility = Visibility.Visible;
                    this.Icon_CloudVisibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                // A failure, such as a null wsi, is logged and leaves a partly filled row whose
                // Enabled is already true.
                Log.WriteException(ex.HResult, ex);
            }
        }
    }

    public partial class WorkspaceList : UserControl
    {
        public WorkspaceList()
        {
            InitializeComponent();
        }

        private void listbox_Workspaces_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void listbox_Workspaces_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
