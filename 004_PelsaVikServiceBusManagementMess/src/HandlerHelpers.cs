/*
 * Dead-letters received Service Bus messages with diagnostic properties and reads their message
 * type. Every DeadLetter overload builds the same property set through GetDeadLetterDetails,
 * passes the top exception's message as the dead-letter reason and returns the shared DeadLettered
 * result. EventHandler reads back both the MessageType parsed by ParseMessageType and the
 * DeadLetterSource property written here.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;

namespace PelsaVik.ServiceBus.Management.Messaging;

public static class HandlerHelpers
{
    // Recommended reading
    // https://msdn.microsoft.com/en-us/library/dn281088.aspx

    // dead letter reasons
    // http://blogs.msdn.com/b/nzservicebus/archive/2013/03/31/dead-lettering-in-service-bus.aspx

    public static Task<HandleResult> DeadLetter(Exception exception, ProcessMessageEventArgs args)
    {
        return DeadLetter(exception, args, null);
    }

    public static Task<HandleResult> DeadLetter(Exception exception, ProcessSessionMessageEventArgs args)
    {
        return DeadLetter(exception, args, null);
    }

    public static async Task<HandleResult> DeadLetter(Exception exception, ProcessMessageEventArgs args, Dictionary<string, object> additionalProperties)
    {
        var props = GetDeadLetterDetails(exception, args.Message, args.EntityPath, additionalProperties);
        await args.DeadLetterMessageAsync(args.Message,  props, exception.Message);
        return HandleResult.DeadLettered;
    }

    public static async Task<HandleResult> DeadLetter(Exception exception, ProcessSessionMessageEventArgs args, Dictionary<string, object> additionalProperties)
    {
        var props = GetDeadLetterDetails(exception, args.Message, args.EntityPath, additionalProperties);
        await args.DeadLetterMessageAsync(args.Message,  props, exception.Message);
        return HandleResult.DeadLettered;
    }

    /// <summary>
    /// DeadLetterSource records the entity path the message failed on, so a resubmitted copy can be
    /// recognised. MessageType is copied as found, and is null when the message has none.
    /// </summary>
    internal static Dictionary<string, object> GetDeadLetterDetails(Exception exception, ServiceBusReceivedMessage message, string entityPath, Dictionary<string, object> additionalProperties)
    {
        message.ApplicationProperties.TryGetValue("MessageType", out var messageType);
        
        var props = new Dictionary<string, object>
        {
            { "DeadLetterSource", entityPath },
            {
                "ExceptionType", BuildExceptionDetails(exception, e => e.GetType().FullName)
            }, {
                "ExceptionMessage", BuildExceptionDetails(exception, e => e.Message, true)
            }, {
                "ExceptionStackTrace", BuildExceptionDetails(exception, e => e.StackTrace)
            }, {
                "ExceptionTimestamp", DateTimeOffset.Now.ToString()
            }, {
                "MessageType", messageType
            }, { "ExceptionMachineName", Environment.MachineName }
        };

        // Caller-supplied entries are added only under new keys, so they never replace the
        // built-in details.
        if (additionalProperties != null)
        {
            foreach (var additionalProperty in additionalProperties)
            {
                if (!props.ContainsKey(additionalProperty.Key))
                {
                    props[additionalProperty.Key] = additionalProperty.Value;
                }
            }
        }

        return props;
    }

    public static ParsedType ParseMessageType(ServiceBusReceivedMessage message)
    {
        // An absent, non-string or empty value yields null.
        if (message.ApplicationProperties.TryGetValue("MessageType", out var value)
            && value is string t
            && !string.IsNullOrEmpty(t))
        {
            return ParsedType.Parse(t);
        }
        
        return null;
    }

    /// <summary>
    /// Renders an exception chain as one line per exception, indented by four dashes per nesting
    /// level. For example, an exception "outer" wrapping "inner" gives "► outer" and then "----►
    /// inner". When includeTypeName is set, "[TypeName] " goes before each text.
    /// </summary>
    public static string BuildExceptionDetails(Exception exception, Func<Exception, string> exceptionDetail, bool includeTypeName = false)
    {
        var builder = new StringBuilder();

        // The delegate is declared before it is assigned so that the lambda can call itself.
        Action<Exception, int> walk = null;

        walk = (ex, indent) =>
        {
            if (ex != null)
            {
                builder.Append('-', indent * 4);
                builder.Append("► ");

                if (includeTypeName)
                {
                    builder.Append($"[{ex.GetType().Name}] ");
                }

                builder.AppendLine(exceptionDetail(ex));

                // An aggregate exception branches into all of its inner exceptions, each one level
                // deeper, instead of following InnerException.
                if (ex is AggregateException aggregateException)
                {
                    foreach (var innerException in aggregateException.InnerExceptions)
                        walk(innerException, indent + 1);
                }
                else
                {
                    walk(ex.InnerException, indent + 1);
                }
            }
        };

        walk(exception, 0);

        return builder.ToString();
    }
}
