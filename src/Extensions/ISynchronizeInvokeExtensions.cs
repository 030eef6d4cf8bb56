/*
 * Runs an action on an ISynchronizeInvoke target, marshalling through its blocking Invoke when
 * InvokeRequired is true, otherwise calling it inline.
 */
using System;
using System.ComponentModel;

namespace TurbineLabeler.Extensions
{
    public static class ISynchronizeInvokeExtensions
    {
        public static void InvokeEx<T>(this T @this, Action<T> action) where T : ISynchronizeInvoke
        {
            if (@this.InvokeRequired)
            {
                @this.Invoke(action, new object[] { @this });
            }
            else
            {
                action(@this);
            }
        }
    }
}
