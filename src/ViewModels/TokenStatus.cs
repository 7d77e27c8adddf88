using System.Net.Http;
using System.Windows;
using Artisync.Models;
using Artisync.Services;
using Microsoft.Win32;

namespace Artisync.ViewModels;

/// <summary>
/// Separate Offline and Invalid values let a missing response differ from a rejected token.
/// </summary>
public enum TokenStatus { Absent, Unknown, Valid, Invalid, Offline }
