/*
 * Offers three ways to hand work to a desktop: evaluating a function for its value, running an
 * action, or posting one.
 */
namespace BrinoRen.Unattended;

internal interface IDesktopDispatcher
{
    T EvaluateOnDesktop<T>(Func<T> action);
    void RunOnDesktop(Action action);
    void PostToDesktop(Action action);
}
