/*
 * Builds a Process whose arguments go one by one into ArgumentList, so no shell quoting is
 * involved. Output and error are always redirected; input is redirected only when standardInput is
 * given. After the start, one linked token covers both the caller's cancellation and the timeout.
 * The method writes and closes the input, then reads both streams while it waits for exit. Any
 * cancellation kills the process tree; a caller cancellation is rethrown, while a timeout comes
 * back as a result.
 */
using System.ComponentModel;
using System.Diagnostics;
using LorneRa.Hosting.Interfaces.CustomDomains;
using LorneRa.Hosting.Models.CustomDomains;

namespace LorneRa.Hosting.Services.CustomDomains;

/// <summary>
/// Runs a secure-storage helper (secret-tool, security) with its arguments passed one by one,
/// optional standard input and a timeout. A process that runs past the timeout is killed and
/// reported with TimedOut; a tool that cannot be started throws InvalidOperationException.
/// </summary>
public sealed class SecureCredentialStorageCommandRunner : ISecureCredentialStorageCommandRunner
{
    public async Task<SecureCredentialStorageCommandResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? standardInput,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Redirection and ArgumentList need UseShellExecute false.
        using var process = new Process
        {
            StartInfo =
            {
                FileName = fileName,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                RedirectStandardInput = standardInput is not null,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };
        foreach (var argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        try
        {
            // A false return becomes InvalidOperationException, the same type as a missing tool,
            // so callers can catch one type for both cases.
            if (!process.Start())
            {
                throw new InvalidOperationException(
                    $"Secure credential storage command '{fileName}' could not be started.");
            }
        }
        catch (Win32Exception ex)
        {
            // A missing tool is reported as Win32Exception or FileNotFoundException depending on
            // the platform; both surface as one exception type.
            throw new InvalidOperationException(
                $"Secure credential storage command '{fileName}' is not available.", ex);
        }
        catch (FileNotFoundException ex)
        {
            throw new InvalidOperationException(
                $"Secure credential storage command '{fileName}' is not available.", ex);
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout runs from this point and covers input, reading and exit together. With 10
        // seconds, if writing the input takes 3, then 7 are left for the tool to exit.
        timeoutSource.CancelAfter(timeout);
        try
        {
            if (standardInput is not null)
            {
                await process.StandardInput.WriteAsync(standardInput.AsMemory(), timeoutSource.Token)
                    .ConfigureAwait(false);
                await process.StandardInput.FlushAsync(timeoutSource.Token).ConfigureAwait(false);
                // Closing the input marks its end; a tool that reads to the end of input would
                // otherwise wait until the timeout.
                process.StandardInput.Close();
            }

            // The reads start before the wait, so a full output or error pipe cannot keep the tool
            // from exiting.
            var outputTask = process.StandardOutput.ReadToEndAsync(timeoutSource.Token);
            var errorTask = process.StandardError.ReadToEndAsync(timeoutSource.Token);
            await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);

            var output = await outputTask.ConfigureAwait(false);
            var error = await errorTask.ConfigureAwait(false);
            return new SecureCredentialStorageCommandResult(process.ExitCode, output, error);
        }
        catch (OperationCanceledException)
        {
            // The kill comes first, so no helper process outlives this call whatever the reason
            // for the cancellation.
            KillBestEffort(process);
            // If the caller's token is not cancelled, the linked token fired through CancelAfter,
            // so this was a timeout.
            cancellationToken.ThrowIfCancellationRequested();
            return new SecureCredentialStorageCommandResult(-1, string.Empty, string.Empty, TimedOut: true);
        }
    }

    private static void KillBestEffort(Process process)
    {
        try
        {
            // entireProcessTree also ends any child processes the helper started.
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // The process already exited.
        }
        catch (Win32Exception)
        {
        }
    }
}
