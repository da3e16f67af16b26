/*
 * Holds a settable static async callback for showing a transfer-subscription modal; it stays null
 * until some code assigns it.
 */
using System;

namespace Terminus.BLL.Services;

public static class UIActions
{
    public static Func<Task> ShowTransferSubscriptionModalAsync;
}
