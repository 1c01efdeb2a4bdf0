/*
 * Records every block of audio passing through this component's audio filter callback into one
 * growing list of interleaved float samples, and saves that list on request as a 16-bit PCM WAV
 * file. The audio callback appends under a lock on the list, and ClearAnyExistingAudioData and
 * WriteToWavFile take the same lock, so a write works on a consistent snapshot. Samples keep
 * accumulating until cleared, because writing does not empty the list.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;

public class AudioListenerWavWriter : MonoBehaviour
{
    /// <summary>
    /// Interleaved samples in the order Unity hands them over (L, R, L, R for stereo). The audio
    /// thread fills this list while the public methods read or clear it from other callers.
    /// </summary>
    List<float> samples = new List<float>();
    /// <summary>
    /// -1 means no audio block has arrived yet. The first callback fixes the channel count for the
    /// rest of the recording.
    /// </summary>
    int channels = -1;

    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (this.channels == -1)
        {
            this.channels = channels;
        }
        else if (this.channels != channels)
        {
            throw new InvalidOperationException("The number of channels has changed (from " + this.channels + " to " + channels + ") - that's not supported.");
        }

        lock (samples)
        {
            samples.AddRange(data);
        }
    }

    public void ClearAnyExistingAudioData()
    {
        lock (samples)
        {
            samples.Clear();
        }
    }

    public void WriteToWavFile(string path)
    {
        lock (samples)
        {
            // The sample rate is read from the output settings at write time; it is not stored
            // with the samples.
            WriteWavFile(path, AudioSettings.outputSampleRate, channels, samples);
        }
        Debug.Log("Wrote " + path);
    }

    /// <summary>
    /// Writes the given samples as a WAV file.
    /// 
    /// This is currently hard-coded to 16-bit at the given frequency.
    /// </summary>
    static void WriteWavFile(string path, int frequency, int channels, List<float> samples)
    {
        using (FileStream file = new FileStream(path, FileMode.Create))
        {
            // For example, 1000 floats become 2000 bytes.
            int dataSizeBytes = samples.Count * 2; // multiply by two because it's 16 bit, not 8
            //RIFF chunk
            file.Write(System.Text.Encoding.UTF8.GetBytes("RIFF"), 0, 4);
            // The RIFF size counts everything after this field: 4 bytes of "WAVE", 24 bytes of fmt
            // chunk and 8 bytes of data header, hence 36 plus the data size.
            file.Write(BitConverter.GetBytes(36 + dataSizeBytes), 0, 4);
            file.Write(System.Text.Encoding.UTF8.GetBytes("WAVE"), 0, 4);

            //"fmt " sub-chunk
            file.Write(System.Text.Encoding.UTF8.GetBytes("fmt "), 0, 4);
            file.Write(BitConverter.GetBytes(16), 0, 4);            // sub-chunk size
            file.Write(BitConverter.GetBytes((ushort)1), 0, 2);     // audio format - PCM
            file.Write(BitConverter.GetBytes((ushort)channels), 0, 2); // channels
            file.Write(BitConverter.GetBytes(frequency), 0, 4);     // sample rate
            // For 48000 Hz stereo this is 48000 * 2 * 2 = 192000 bytes per second, and block align
            // is 2 * 2 = 4.
            file.Write(BitConverter.GetBytes(frequency * channels * 2), 0, 4); // byte rate
            file.Write(BitConverter.GetBytes((ushort)(channels * 2)), 0, 2);    // block align
            file.Write(BitConverter.GetBytes((ushort)16), 0, 2);    // bits per sample

            //"data" sub-chunk
            file.Write(System.Text.Encoding.UTF8.GetBytes("data"), 0, 4);
            file.Write(BitConverter.GetBytes(dataSizeBytes), 0, 4);

            byte[] bytes = new byte[samples.Count * 2];
            for (int i = 0; i < samples.Count; i++)
            {
                // Clamping keeps out-of-range floats from wrapping when cast to short. The cast
                // truncates, so 0.5 becomes 16383 and -1 becomes -32767.
                byte[] bytesPerSample = BitConverter.GetBytes((short)(Mathf.Clamp(samples[i], -1.0f, 1.0f) * short.MaxValue));
                bytes[i * 2] = bytesPerSample[0];
                bytes[i * 2 + 1] = bytesPerSample[1];
            }

            file.Write(bytes, 0, bytes.Length);
        }
    }

}
