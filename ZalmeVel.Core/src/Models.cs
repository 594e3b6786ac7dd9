/*
 * Immutable records for an analyzer message after normalization, its optional QC or event details,
 * and the push body that groups entries with their raw payloads under one correlation id.
 */
using System;
using System.Collections.Generic;

namespace ZalmeVel.Core;

/// <summary>
/// Only VendorMessageId, ObservedAt, MessageKind and Protocol are non-nullable; every other field
/// may be null.
/// </summary>
public sealed record NormalizedMessage(
    string VendorMessageId,
    DateTimeOffset ObservedAt,
    string MessageKind,
    string? AnalyzerTestCode,
    string? AnalyzerTestName,
    string? SampleId,
    decimal? ResultValue,
    string? ResultUnit,
    string? ResultFlags,
    string? OperatorId,
    QcContext? QcContext,
    EventContext? EventContext,
    string Protocol);

public sealed record QcContext(
    string? QcLotNumber = null,
    int? Level = null,
    string? Manufacturer = null,
    string? ProductCode = null);

/// <summary>
/// Only EventType is required; Severity falls back to INFO when omitted.
/// </summary>
public sealed record EventContext(
    string EventType,
    string Severity = "INFO",
    string? ReagentLot = null,
    string? ReagentPackId = null,
    string? ErrorCode = null,
    string? ErrorMessage = null);

public sealed record AgentMessageEntry(
    long AnalyzerConnectionId,
    string RawPayload,
    NormalizedMessage Normalized,
    string? Uid = null);

/// <summary>
/// A single CorrelationId covers every entry in the batch.
/// </summary>
public sealed record AgentMessagesPushBody(
    string CorrelationId,
    IReadOnlyList<AgentMessageEntry> Messages);
