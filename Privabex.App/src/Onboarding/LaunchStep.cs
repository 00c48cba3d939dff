/*
 * Names the launch stages: hold, welcome, sign-in and post-auth, numbered zero to three.
 */
namespace Privabex.App.Onboarding;

public enum LaunchStep
{
    Hold = 0,
    Welcome = 1,
    SignIn = 2,
    PostAuth = 3,
}
