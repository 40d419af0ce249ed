// Stand-in for Unity Test Tools' UnityTest.TestResultState: the outcome of a test, as IntegrationTest records it.

namespace UnityTest
{
    public enum TestResultState
    {
        Inconclusive,
        Success,
        Failure
    }
}
