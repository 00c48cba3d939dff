/*
 * Internal interface pairing a parameterless Changed event with a string-returning Describe
 * method.
 */
namespace Privabex.App.Services;

using System;

#region types

internal interface ISystemNetwork
{
    event Action Changed;
    string Describe();
}
#endregion
