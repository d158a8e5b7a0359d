/*
 * Defines a sealed exception that carries only a message, passed to the base Exception.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace CylaRex.Services;

public sealed class TransferException : Exception
{
    public TransferException(string message) : base(message)
    {
    }
}
