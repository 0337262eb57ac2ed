// Stand-in for the Azure DevOps client (Microsoft.VisualStudio.Services.Common and .WebApi), which is not
// served here: only the members CALLAREL calls, written from its callers. A connection only hands its
// address and credentials to the clients it makes; nothing is sent anywhere.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch;

namespace Microsoft.VisualStudio.Services.Common
{
    public class VssCredentials
    {
    }

    public class VssBasicCredential : VssCredentials
    {
        public VssBasicCredential(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public string Password { get; }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi
{
    public class VssConnection
    {
        public VssConnection(Uri baseUrl, VssCredentials credentials)
        {
            Uri = baseUrl;
            Credentials = credentials;
        }

        public Uri Uri { get; }

        public VssCredentials Credentials { get; }

        public T GetClient<T>() where T : VssHttpClientBase
        {
            return (T)Activator.CreateInstance(typeof(T), Uri, Credentials);
        }
    }

    public abstract class VssHttpClientBase
    {
        protected VssHttpClientBase(Uri baseUrl, VssCredentials credentials)
        {
            BaseAddress = baseUrl;
            Credentials = credentials;
        }

        public Uri BaseAddress { get; }

        protected VssCredentials Credentials { get; }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    public enum Operation
    {
        Add
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    public class JsonPatchOperation
    {
        public Operation Operation { get; set; }

        public string Path { get; set; }

        public object Value { get; set; }
    }

    public class JsonPatchDocument : List<JsonPatchOperation>
    {
    }
}
