using System.Collections.Generic;

namespace UserDirectoryRPC
{
    public class DirectoryResponse
    {
        private bool done;

        public bool ProcessSuccess { get; set; }
        public string Message { get; set; }
        public string UserIdentifier { get; set; }
        public List<DirectoryResponseError> Errors { get; set; } = new List<DirectoryResponseError>();

        public void AddError(DirectoryResponseError error)
        {
            Errors.Add(error);
        }

        public bool HasErrors()
        {
            return Errors.Count > 0;
        }

        /// <summary>
        /// Marks the request successful and done.
        /// </summary>
        public void Success(string userIdentifier, string message)
        {
            UserIdentifier = userIdentifier;
            Message = message;
            ProcessSuccess = true;
            done = true;
        }

        /// <summary>
        /// Marks the request unsuccessful and done.
        /// </summary>
        public void Fail(string message)
        {
            Message = message;
            ProcessSuccess = false;
            done = true;
        }

        /// <summary>
        /// Whether Success or Fail was called.
        /// </summary>
        public bool Done()
        {
            return done;
        }
    }
}
