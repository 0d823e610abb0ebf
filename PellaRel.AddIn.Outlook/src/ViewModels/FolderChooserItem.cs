/*
 * Models one node of a checkable folder tree, with tri-state check marks bound through
 * INotifyPropertyChanged. A child built with a parent adds itself to that parent's Folders and
 * builds its backslash path from the parent's path. Setting IsChecked raises a change event and
 * then walks up the tree. It marks each ancestor as true or false when all of that ancestor's
 * children match the new value, and null when they differ. Finally it pushes the value down to
 * every child. An Email item that has a parent stops right after raising its event.
 */
using System.Collections.Generic;
using System.ComponentModel;
using PellaRel.AddIn.Outlook.ViewModels.Options;

namespace PellaRel.AddIn.Outlook.ViewModels
{
    public class FolderChooserItem : INotifyPropertyChanged
    {
        private readonly List<FolderChooserItem> folders = new List<FolderChooserItem>();
        private readonly FolderChooserItem parent;

        private readonly FolderChooserItemType folderType;
        private bool? isChecked;
        
        public string Text { get; private set; }

        public bool? IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                isChecked = value;
                FireCheckedChangedEvent();

                // Email items under a parent return here, so ancestors and children keep their
                // current marks.
                if (folderType == FolderChooserItemType.Email && parent != null)
                {
                    return;
                }

                FolderChooserItem tmpParent = this.parent;
                while (tmpParent != null)
                {
                    bool isChildrenHaveDifSelectionValue = false;
                    foreach (FolderChooserItem child in tmpParent.Folders)
                    {
                        // This item is already in tmpParent.Folders with its new value. For
                        // example, with two siblings true and this one set to true, the parent
                        // becomes true; if a sibling is false, the parent becomes null. Higher up,
                        // a null child counts as different.
                        if (child.IsChecked != isChecked)
                        {
                            isChildrenHaveDifSelectionValue = true;
                            break;
                        }
                    }

                    if (isChildrenHaveDifSelectionValue)
                    {
                        // Writing the field rather than the property keeps the parent's setter
                        // from pushing this value down over the other children.
                        tmpParent.isChecked = null;
                    }
                    else
                    {
                        tmpParent.isChecked = isChecked;
                    }

                    tmpParent.FireCheckedChangedEvent();
                    tmpParent = tmpParent.parent;
                }

                // Assigning through the property makes each descendant run its own upward pass and
                // then reach its own children.
                foreach (FolderChooserItem item in folders)
                {
                    item.IsChecked = isChecked;
                }
            }
        }

        public FolderChooserItemType FolderType
        {
            get { return folderType; }
        }

        private readonly string fullPath;
        public string FullPath
        {
            get 
            { 
                return fullPath;
            }
        }

        
        public FolderChooserItem(string text, FolderChooserItemType folderType, FolderChooserItem parent, bool isChecked)
        {
            Text = text;
            // At this point the parent link is not yet set and Folders is empty, so only the
            // change event fires.
            IsChecked = isChecked;
            this.folderType = folderType;

            if (parent != null)
            {
                this.parent = parent;
                parent.Folders.Add(this);
                // A root "Inbox" gets the path \\Inbox, and its child "Sub" gets \\Inbox\Sub.
                fullPath = string.Format("{0}\\{1}", parent.FullPath, text);
            }
            else
            {
                fullPath = string.Format(@"\\{0}", text);
            }
        }

        public FolderChooserItem(string text, FolderChooserItemType folderType, FolderChooserItem parent)
            : this(text, folderType, parent, false)
        {
        }

        public FolderChooserItem(string text, FolderChooserItemType folderType)
            : this(text, folderType, null)
        {
        }

        public override string ToString()
        {
            return Text;
        }

        public List<FolderChooserItem> Folders
        {
            get
            {
                return folders;
            }
        }

        public string ImageSource
        {
            get
            {
                string imageSource = string.Empty;

                // A root Email item gets no icon, and any type not listed below also returns the
                // empty string.
                if (folderType == FolderChooserItemType.Email && parent == null)
                {
                    return imageSource;
                }

                switch (FolderType)
                {
                    case FolderChooserItemType.Contact:
                        imageSource = @"..\Resources\Images\EmailInfo\IconContact.JPG";
                        break;
                    case FolderChooserItemType.Calendar:
                        imageSource = @"..\Resources\Images\EmailInfo\IconCalendar.JPG";
                        break;
                    case FolderChooserItemType.Email:
                        imageSource = @"..\Resources\Images\EmailInfo\IconEmail.png";
                        break;
                }

                return imageSource;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Ancestors raise this event too, so a bound view refreshes every check mark that changed.
        /// </summary>
        private void FireCheckedChangedEvent()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }
    }
}
