// A push notification's intent handed to the app: its value is the Shell route that the push asks
// to open (e.g. an incoming call's "/CallPage?type=incoming&..."); App passes it to AppShell.
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Terminus.Helpers;

public sealed class PushIntentMessage(string route) : ValueChangedMessage<string>(route);
