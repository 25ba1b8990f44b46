using System;
using PelsaVik.Client.Common.Notifications;
using Xunit;

namespace PelsaVik.Client.Common.Tests;

public class NotificationTests
{
    [Fact]
    public void An_error_message_is_an_alert_named_after_its_caller()
    {
        var ex = new InvalidOperationException("disk full");

        var message = new ErrorNotificationMessage(ex);

        Assert.Equal(NotificationType.Alert, message.NotificationType);
        Assert.Equal("disk full", message.Message);
        Assert.Same(ex, message.Exception);
        Assert.Equal(nameof(An_error_message_is_an_alert_named_after_its_caller), message.PropertyName);
    }

    [Fact]
    public void An_info_message_defaults_to_information_with_an_action_to_run()
    {
        var ran = false;
        var message = new InfoNotificationMessage("Update ready", "v2", () => ran = true);
        message.MessageAction();

        Assert.Equal(NotificationType.Information, message.NotificationType);
        Assert.True(ran);
        Assert.Equal(string.Empty, new InfoNotificationMessage("Done", NotificationType.Completed).AdditionalInformation);
    }
}
