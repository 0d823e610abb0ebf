/*
 * Static Visibility settings for six sections, each starting as Visible, the zero value of
 * Visibility, until assigned.
 */
using System.Windows;

namespace PellaRel.Smartbar {
	public static class DefaultFallbackValues {
		public static Visibility ShowRoles;
		public static Visibility ShowSummary;
		public static Visibility ShowSalesSummary;
		public static Visibility ShowInfluence;
		public static Visibility ShowSupport;
		public static Visibility ShowActivities;
	}
}
