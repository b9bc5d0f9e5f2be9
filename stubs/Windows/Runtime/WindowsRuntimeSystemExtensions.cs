// A stand-in for the Windows Runtime's System.WindowsRuntimeSystemExtensions: what lets the NorroNix app write
// `await` on the stand-in's Windows.Foundation operations (which run Tesseract and SANE's scanimage).
using System.Runtime.CompilerServices;
using Windows.Foundation;

namespace System;

/// <summary>Awaiting Windows Runtime operations.</summary>
public static class WindowsRuntimeSystemExtensions
{
    /// <summary>Awaits the operation: the result, or its failure, or <see cref="TaskCanceledException"/>.</summary>
    public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return source.Task.GetAwaiter();
    }

    /// <summary>Awaits the operation: the result, or its failure, or <see cref="TaskCanceledException"/> once
    /// <see cref="IAsyncOperationWithProgress{TResult, TProgress}.Cancel"/> has stopped it.</summary>
    public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(
        this IAsyncOperationWithProgress<TResult, TProgress> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return source.Task.GetAwaiter();
    }
}
