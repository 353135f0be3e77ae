using netExtensionLib.Diag;
using netExtensionLib.Extensions;
using netExtensionLib.Diag.Exceptions;


using System.Management;
