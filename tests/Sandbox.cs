/*
 * Gives each test a fresh GUID-named folder under the temp path, writes text as UTF-8 or raw bytes
 * there by relative path, creating parent folders, and deletes the tree on Dispose.
 */
using System;
using System.IO;

/// <summary>A temporary project folder that the test writes and deletes.</summary>
sealed class Sandbox : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "garnevia-test-" + Guid.NewGuid().ToString("N"));

    public Sandbox() { Directory.CreateDirectory(Root); }

    public string Write(string relative, string text) => WriteBytes(relative, System.Text.Encoding.UTF8.GetBytes(text));

    public string WriteBytes(string relative, byte[] bytes)
    {
        string path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// An IOException leaves the folder behind instead of failing the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
