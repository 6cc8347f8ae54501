// Stand-in for the maker's Ralvania.CloudStorage library, which can't be had here: the service type and its network failure.
using System;

namespace Ralvania.CloudStorage
{
    public interface ICloudStorageService
    {
    }
}

namespace Ralvania.CloudStorage.Models
{
    public class CloudStorageNetworkException : Exception
    {
        public CloudStorageNetworkException(string message) : base(message)
        {
        }

        public CloudStorageNetworkException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
