/*
 * Treats two ServiceDetail records as equal when they have the same Name and runtime type,
 * ignoring application, URLs and IP.
 */
using System.Collections.Generic;

namespace PelsaVik.ArcFMConnectivityEvaluator.Models
{
    class ServicesSummaryNameComparer : IEqualityComparer<ServiceDetail>
    {
        public bool Equals(ServiceDetail x, ServiceDetail y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null)) return false;
            if (ReferenceEquals(y, null)) return false;
            if (x.GetType() != y.GetType()) return false;
            return x.Name == y.Name;
        }
            
        public int GetHashCode(ServiceDetail obj)
        {
            // A null Name hashes to 0, which matches Equals treating two null names as equal.
            if (obj.Name == null)
                return 0;
            
            return obj.Name.GetHashCode();
        }
    }
}
