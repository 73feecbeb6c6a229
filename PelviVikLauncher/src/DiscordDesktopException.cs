/*
 * Declares a sealed, message-only exception that callers can also catch as
 * InvalidOperationException.
 */
using System;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace SelviRo
{
    public sealed class DiscordDesktopException : InvalidOperationException
    {
        /// <summary>
        /// Passes the message to the base; no inner exception is kept.
        /// </summary>
        public DiscordDesktopException(string message) : base(message)
        {
        }
    }
}
