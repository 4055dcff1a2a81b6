using System;

namespace TALRORO.Common.Encryption
{
    /// <summary>
    /// The user closed the key prompt without giving a key.
    /// </summary>
    public class EnterEncKeyCancelException : Exception
    {
        public EnterEncKeyCancelException()
            : base("The encryption key was not entered.")
        {
        }

        public EnterEncKeyCancelException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The key given does not match the one the file was encrypted with.
    /// </summary>
    public class EncKeyIncorrectException : Exception
    {
        public EncKeyIncorrectException()
            : base("The encryption key is incorrect.")
        {
        }

        public EncKeyIncorrectException(string message)
            : base(message)
        {
        }
    }
}
