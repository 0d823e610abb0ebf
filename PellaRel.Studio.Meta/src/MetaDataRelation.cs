/*
 * Holds one join between a master and a detail table, with flags for outer, full and apply forms
 * and an optional server filter. It converts the join to and from a "JoinCondition" XML item.
 */
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
	public class MetaDataRelation
	{
		#region Join properties
		public string MasterTableAlias;
		public string MasterFieldName;
		public string DetailTableAlias;
		public string DetailFieldName;
		public bool IsOuterJoin;
		public bool IsFullJoin;
    public bool IsApply;
    public bool IsOuterApply;
    public string AutoObjectDescriptorDatasource = string.Empty;
    public string ServerFilter;
    #endregion
    #region Join producer properties
    public bool IsAutoObjectDescriptor;
    
    #endregion
    public MetaDataRelation()
    {
    }
    /// <summary>
    /// The four flags and the field and alias names are written as attributes. ServerFilter becomes
    /// a child item only when it is non-empty.
    /// </summary>
    public XmlItem GetXml()
    {
      XmlItem xi = new XmlItem("JoinCondition");
      xi.SetAttribute("IsOuterJoin", IsOuterJoin, false);
      xi.SetAttribute("IsFullJoin", IsFullJoin, false);
      xi.SetAttribute("IsApply", this.IsApply, false);
      xi.SetAttribute("IsOuterApply", this.IsOuterApply, false);
      xi.SetAttribute("DetailFieldName", DetailFieldName);
			xi.SetAttribute("MasterTableAlias", MasterTableAlias);

      xi.SetAttribute("MasterFieldName", MasterFieldName);
      if (!Utils.IsEmpty(ServerFilter))
      {
        XmlItem xiFilter = new XmlItem("ServerFilter");
        xiFilter.Value = ServerFilter;
        xi.Add(xiFilter);
      }
      return xi;
    }
    public void SetXml(XmlItem ARoot)
    {
      // Missing flag attributes read as false.
      IsOuterJoin = Utils.ToBool(ARoot.GetAttribute("IsOuterJoin"), false);
      IsFullJoin = Utils.ToBool(ARoot.GetAttribute("IsFullJoin"), false);
      IsApply = Utils.ToBool(ARoot.GetAttribute("IsApply"), false);
      IsOuterApply = Utils.ToBool(ARoot.GetAttribute("IsOuterApply"), false);
      DetailFieldName = ARoot.GetAttribute("DetailFieldName");
			MasterTableAlias = ARoot.GetAttribute("MasterTableAlias");

      MasterFieldName = ARoot.GetAttribute("MasterFieldName");
      // Only the first child named ServerFilter is taken. Without one, ServerFilter keeps its
      // current value.
      if (ARoot.ChildItems.Count > 0)
      {
        foreach (XmlItem item in ARoot.ChildItems)
          if (Utils.SameText(item.Name, "ServerFilter"))
          {
            ServerFilter = item.Value;
            break;
          }
      }
    }

  }
}
