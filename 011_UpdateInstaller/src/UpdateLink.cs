/*
 * Holds a download address with an optional user name and password, all fixed at construction and
 * exposed read-only.
 */
using System;

namespace UpdateInstaller
{
    public class UpdateLink
    {
        public UpdateLink(string uri)
        {
            _uri = uri;
        }

        public UpdateLink(string uri, string user, string password)
            : this(uri)
        {
            _user = user;
            _password = password;
        }

        public bool UseCredentials
        {
            get
            {
                // True only when both the user name and the password are non-empty, so a link
                // built with the one-argument constructor always reports false.
                if ((!string.IsNullOrEmpty(_user)) &&
                    (!string.IsNullOrEmpty(_password)))
                    return true;

                return false;
            }
        }

        private string _uri;
        public string Uri
        {
            get
            {
                return _uri;
            }
        }

        private string _user;
        public string User
        {
            get
            {
                return _user;
            }
        }

        private string _password;
        public string Password
        {
            get
            {
                return _password;
            }
        }
    }
}
