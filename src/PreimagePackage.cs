/*
 * Pairs a startup file snapshot with a staging file name and its bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SylaNor.ResponseService.Protection;

namespace SylaNor.ResponseService;

internal sealed record PreimagePackage(StartupFileSnapshot Snapshot, string StagingFileName, byte[] Bytes);
