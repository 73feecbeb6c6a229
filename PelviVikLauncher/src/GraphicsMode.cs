/*
 * Declares three graphics modes: Standard, ReShade, and a Conflict value.
 */
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SelviRo
{
    public enum GraphicsMode { Standard, ReShade, Conflict }
}
