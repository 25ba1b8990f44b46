/*
 * Delays notifications until the application reports it is ready, then shows them through the base
 * service and records them in the log and telemetry.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using Microsoft.ApplicationInsights.DataContracts;
using PelsaVik.Client.Common.Notifications;
using PelsaVik.Desktop.Common;
using PelsaVik.Desktop.Common.Services;
using PelsaVik.Desktop.Common.Services.Implementation;
using PelsaVik.Desktop.Common.ViewModels.Notifications;
using Serilog;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services;

[Export(typeof(INotificationService)), PartCreationPolicy(CreationPolicy.Shared)]
public class NotificationService: NotificationServiceBase
{
    [ImportingConstructor]
    public NotificationService(IToastService toastService, PelsaVik.Desktop.Common.Interfaces.IApplicationReady applicationReady) : base(toastService)
    {
        // Readiness is learned only from this event, so messages added before it fires wait in the
        // queue.
        applicationReady.ApplicationIsReady += ApplicationReady_ApplicationIsReady;
    }
    private bool _applicationIsReady;
    /// <summary>
    /// Each entry keeps the toast flag with its message, so replay shows them as first requested,
    /// in arrival order.
    /// </summary>
    private readonly ConcurrentQueue<(INotificationMessage, bool)> _pendingMessages = new ConcurrentQueue<(INotificationMessage, bool)>();
    private void ApplicationReady_ApplicationIsReady(object sender, EventArgs e)
    {
        // The flag is set before the replay, so replayed messages are processed instead of being
        // queued again. Draining the queue also delivers a message queued during the replay.
        _applicationIsReady = true;
        while (_pendingMessages.TryDequeue(out var pendingMessage))
        {
            AddMessage(pendingMessage.Item1, pendingMessage.Item2);
        }
    }

    public override void AddMessage(INotificationMessage message, bool showToast = true)
    {
        // Before readiness nothing is shown, logged or tracked; all of that happens on replay.
        if (!_applicationIsReady)
        {
            _pendingMessages.Enqueue((message, showToast));
            return;
        }
        
        base.AddMessage(message, showToast);
        
        // Errors go to telemetry and the error log; any other type is only logged as information.
        if (message.NotificationType == NotificationType.Error)
        {
            // An error notification with an exception is tracked as exception telemetry with its
            // title as a property; other errors become an Alert_Notification event carrying the
            // message text.
            if (message is ErrorNotificationViewModel notification)
            {
                var telemetry = new ExceptionTelemetry(notification.Exception)
                {
                    HandledAt = ExceptionHandledAt.UserCode,
                    SeverityLevel = SeverityLevel.Error
                };
                telemetry.Properties.Add("ErrorMessageTitle", notification.ErrorMessageTitle);
                Bootstrapper.Client.TrackException(telemetry);
                Log.Error(notification.Exception.Message);
            }
            else
            {
                var telemetry = new EventTelemetry("Alert_Notification");
                telemetry.Properties.Add("Message", message.Message);
                Bootstrapper.Client.TrackEvent(telemetry);
                Log.Error(message.Message);
            }
        }
        else
        {
            Log.Information( message.Message);
        }
    }
}
