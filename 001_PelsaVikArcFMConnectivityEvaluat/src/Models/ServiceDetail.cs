/*
 * Describes a service that an application depends on: its name, its owning application and one or
 * more URLs. Only IP can be set after construction.
 */
using System;
using System.Collections.Generic;

namespace PelsaVik.ArcFMConnectivityEvaluator.Models
{
    public record ServiceDetail
    {
        public ServiceDetail(string name, string application, IEnumerable<Uri> uris)
        {
            Name = name;
            ApplicationName = application;
            Urls = uris;
        }

        /// <summary>
        /// Wraps the single Uri in a one-element array, so both constructors expose Urls the same
        /// way.
        /// </summary>
        public ServiceDetail(string name, string application, Uri uri) : this (name, application, new[] { uri }) { }
        
        public string ApplicationName { get; }
        public IEnumerable<Uri> Urls { get; }
        public string IP { get; set; }
        public string Name { get; }
    }
}
