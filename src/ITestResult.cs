/*
 * Read-only summary of one test run: outcome state, messages, logs, identifiers, duration, stack
 * trace and ignored status.
 */
using UnityEngine;
using UnityTest;

public interface ITestResult
{
	TestResultState ResultState { get; }
	string Message { get; }
	string Logs { get; }
	bool Executed { get; }
	string Name { get; }
	string FullName { get; }
	string Id { get; }
	bool IsSuccess { get; }
	double Duration { get; }
	string StackTrace { get; }
	bool IsIgnored { get; }
}
