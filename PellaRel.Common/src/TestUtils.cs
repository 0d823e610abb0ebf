/*
 * Holds one static method, TestAll, whose empty body makes each call do nothing.
 */
namespace PellaRel.Common
{
	public static class TestUtils
	{
		public static void TestAll()
		{
		}
	}
}
