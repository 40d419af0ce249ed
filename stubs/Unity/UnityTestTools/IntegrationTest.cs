// Stand-in for Unity Test Tools' IntegrationTest: Pass, Fail and Assert record the outcome of the running
// integration test in Result and Message, where a test reads it, and log it. A failure stays recorded until
// Reset, so a Pass after a failed Assert does not hide the failure.
using UnityEngine;
using UnityTest;

public static class IntegrationTest
{
    /// <summary>Inconclusive until Pass, Fail or a failed Assert is called.</summary>
    public static TestResultState Result { get; private set; }

    /// <summary>The message of the recorded failure, or null.</summary>
    public static string Message { get; private set; }

    /// <summary>Forgets the recorded outcome before the next test.</summary>
    public static void Reset()
    {
        Result = TestResultState.Inconclusive;
        Message = null;
    }

    public static void Pass()
    {
        Debug.Log("IntegrationTest Pass");
        if (Result != TestResultState.Failure)
        {
            Result = TestResultState.Success;
        }
    }

    public static void Fail(string message)
    {
        Debug.LogError("IntegrationTest Fail: " + message);
        if (Result != TestResultState.Failure)
        {
            Result = TestResultState.Failure;
            Message = message;
        }
    }

    /// <summary>Fails the test with the message when the condition is false; otherwise does nothing.</summary>
    public static void Assert(bool condition, string message)
    {
        if (!condition)
        {
            Fail(message);
        }
    }
}
