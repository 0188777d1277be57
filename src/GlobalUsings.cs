// System.Action and System.OperatingSystem are meant wherever a file imports System beside the
// namespaces that hold the client's own Action class and OperatingSystem enum.
global using Action = System.Action;
global using OperatingSystem = System.OperatingSystem;
global using Shared.Client.Events;
