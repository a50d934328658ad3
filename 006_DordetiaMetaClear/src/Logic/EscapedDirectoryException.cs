/*
 * Exception that EscapeDirectory throws when the escape folder already exists.
 */
using System;
using System.Windows.Forms;

namespace DordetiaMetaClear.Logic
{
    public class EscapedDirectoryException : ApplicationException
    {
        public EscapedDirectoryException(string message) : base(message)
        {
        }
    }
}
