using System;

namespace EyeSuite.Core.Bus;

/// <summary>Direction / nature of a bus event.</summary>
public enum BusEventKind { Read, Write, Notification, Error, Connection }

/// <summary>Event produced by a protocol module.</summary>
public sealed record BusEvent(
    DateTime Timestamp,
    string Protocol,          // "knx" | "modbus" | "mqtt" | "dali" | "bacnet" | "ocpp"
    string SourceModule,
    BusEventKind Kind,
    string Address,           // protocol-specific address text
    string AddressText,
    string Meaning,
    object? Value,
    string ValueText,
    object? Raw = null,
    double? ResponseMs = null,
    string? Channel = null);

/// <summary>Protocol name constants — used as <c>BusEvent.Protocol</c> values.</summary>
public static class Protocols
{
    /// <summary>
    /// These strings are the values expected in BusEvent.Protocol, so subscriber filters can
    /// compare against the constants instead of literals.
    /// </summary>
    public const string Knx = "knx";
    public const string Modbus = "modbus";
    public const string Mqtt = "mqtt";
    public const string Dali = "dali";
    public const string Bacnet = "bacnet";
    public const string Ocpp = "ocpp";
}
