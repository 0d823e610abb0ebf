/*
 * Holds a control's position, size, anchoring, docking and label settings as a plain bag of
 * properties. Nullable integers tell an unset value apart from zero, while Visible and Enabled
 * start true, Anchor starts at Top plus Left and Dock at None.
 */
using System.Collections.Generic;

namespace PellaRel.Studio.Meta
{
    public class ControlPropertyResolver
    {
        public int? X{get;set;}
        public int? Y{get;set;} 
        public int? Width{get;set;}
        public int? Height{get;set;}
        /// <summary>
        /// Top and Left by default
        /// </summary>
        private Visual.AnchorStyles anchor = Visual.AnchorStyles.Top | Visual.AnchorStyles.Left;
        public Visual.AnchorStyles Anchor
        {
            get { return this.anchor; }
            set { this.anchor = value; }
        }
        /// <summary>
        /// Left at its default, which is DockStyle.None because that member is zero.
        /// </summary>
        private Visual.DockStyle dock;
        public Visual.DockStyle Dock
        {
            get { return this.dock; }
            set { this.dock = value; }
        }

        public int? TabIndex { get; set; }
        public bool AutoScroll { get; set; }

        public string Title { get; set; }
        public int? TitleWidth { get; set; }
        public string Description { get; set; }
        public int? DescriptionWidth { get; set; }
        public bool Required { get; set; }
        public bool ReadOnly { get; set; }

        private bool visible = true;
        public bool Visible
        {
            get { return this.visible; }
            set { this.visible = value; }
        }
        private bool enabled = true;
        public bool Enabled
        {
            get { return this.enabled; }
            set { this.enabled = value; }
        }

        /// <summary>
        /// Created once with the object; the property has only a getter, so callers fill this same
        /// dictionary rather than replacing it.
        /// </summary>
        private Dictionary<string, string> deferred = new Dictionary<string,string>();
        public Dictionary<string, string> Deferred
        {
            get { return this.deferred; }
        }
    }
}
