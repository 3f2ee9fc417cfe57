// Stand-in for Unity Test Tools (UnityTest.TestResultState), named only as a property type by
// ITestResult.cs.
namespace UnityTest
{
	public enum TestResultState
	{
	}
}
