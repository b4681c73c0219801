using System;


namespace PrineRel.Helpers
{
    [Serializable()]
    public class InstallerException : ApplicationException
    {

        public InstallerException()
        {

        }

        public InstallerException(string msg)
            : base(msg)
        {
        }

    }
}
