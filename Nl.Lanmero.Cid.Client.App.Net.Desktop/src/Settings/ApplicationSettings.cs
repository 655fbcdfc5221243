/*
 * Holds a Guid identifier that is created on first read. Reading Id while it is Guid.Empty
 * generates and stores a new random Guid.
 */
using System;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Settings
{
    public class ApplicationSettings
    {
        private Guid _id;
        public Guid Id
        {
            get
            {
                // Assigning Guid.Empty through the setter does not keep Id empty, because the next
                // read replaces it with a fresh Guid.
                if (_id == Guid.Empty)
                {
                    _id = Guid.NewGuid();
                }

                return _id;
            }
            set { _id = value; }
        }
    }
}
