/*
 * Connectivity test for one ServiceDetail. RunTest performs the check under a cancellation token,
 * and TestSucceeded, Message and TestResultStatus report the outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using System.Threading.Tasks;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    public interface ICloudServiceTest
    {
        ServiceDetail Service { get; }
        string ServiceName { get; } 
        IEnumerable<Uri> ServiceUris { get; }
        bool TestSucceeded { get; }
        string Message { get; }
        Task RunTest(CancellationToken cancellationToken);
        TestResultEnum TestResultStatus { get; }
    }
}
