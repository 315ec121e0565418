// Stand-in for the H.264 codec inside Media Foundation's transforms (see MediaFoundation.cs). It
// writes and reads real H.264 Baseline in Annex B, with a small subset of the syntax: one slice a
// picture, I_PCM macroblocks (raw samples) and P_Skip macroblocks (unchanged from the previous
// picture), deblocking off. It compresses only by skipping, and honours no bitrate.
using System.Numerics;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

static class StandInH264
{
    const int MacroblockBytes = 384, IdrSlice = 0x65, Slice = 0x61, SpsUnit = 0x67, PpsUnit = 0x68;

    /// <summary>
    /// For each byte of the macroblocks' PCM samples (256 luma, 64 Cb, 64 Cr, macroblocks in
    /// raster order), its place in an NV12 picture of width x height. Padding repeats the edge.
    /// </summary>
    static int[] Layout(int width, int height, int mbWidth, int mbHeight)
    {
        var layout = new int[mbWidth * mbHeight * MacroblockBytes];
        for (var i = 0; i < layout.Length; i++)
        {
            int mb = i / MacroblockBytes, k = i % MacroblockBytes, mbX = mb % mbWidth, mbY = mb / mbWidth;
            layout[i] = k < 256
                ? Math.Min(mbY * 16 + k / 16, height - 1) * width + Math.Min(mbX * 16 + k % 16, width - 1)
                : width * height + Math.Min(mbY * 8 + (k - 256) % 64 / 8, height / 2 - 1) * width + Math.Min(mbX * 8 + k % 8, width / 2 - 1) * 2 + (k - 256) / 64;
        }
        return layout;
    }

    static SharpGenException Unsupported() => new(Result.InvalidArg, "Not the stand-in's H.264 syntax", null);

    sealed class BitWriter
    {
        readonly List<byte> bytes = new();
        int current, used;

        public void Bits(int value, int count)
        {
            for (var i = count - 1; i >= 0; i--)
            {
                current = current << 1 | (value >> i & 1);
                if (++used == 8) { bytes.Add((byte)current); current = used = 0; }
            }
        }

        /// <summary>Unsigned Exp-Golomb code, ue(v).</summary>
        public void Ue(int value)
        {
            var length = 32 - BitOperations.LeadingZeroCount((uint)value + 1);
            Bits(0, length - 1);
            Bits(value + 1, length);
        }

        public void Align()
        {
            while (used != 0) Bits(0, 1);
        }

        public void Bytes(ReadOnlySpan<byte> data) => bytes.AddRange(data);

        /// <summary>Ends the payload with its stop bit and returns it as a unit with a four-byte start code and emulation prevention.</summary>
        public byte[] Unit(int header)
        {
            Bits(1, 1);
            Align();
            var unit = new List<byte>(bytes.Count * 9 / 8 + 5) { 0, 0, 0, 1, (byte)header };
            var zeros = 0;
            foreach (var b in bytes)
            {
                if (zeros == 2 && b <= 3) { unit.Add(3); zeros = 0; }
                unit.Add(b);
                zeros = b == 0 ? zeros + 1 : 0;
            }
            return unit.ToArray();
        }
    }

    sealed class BitReader(byte[] data)
    {
        int position;

        public int Bits(int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++, position++)
            {
                if (position >= data.Length * 8) throw Unsupported();
                value = value << 1 | data[position >> 3] >> (7 - (position & 7)) & 1;
            }
            return value;
        }

        public int Ue()
        {
            var zeros = 0;
            while (Bits(1) == 0) if (++zeros > 30) throw Unsupported();
            return (1 << zeros) - 1 + Bits(zeros);
        }

        /// <summary>Skips to the next byte boundary (pcm_alignment_zero_bit), then reads whole bytes.</summary>
        public ReadOnlySpan<byte> Bytes(int count)
        {
            position = (position + 7) & ~7;
            if (position / 8 + count > data.Length) throw Unsupported();
            position += count * 8;
            return data.AsSpan(position / 8 - count, count);
        }

        /// <summary>The stop bit, then zero bits to the end of the unit.</summary>
        public void End()
        {
            Expect(Bits(1) == 1);
            while (position < data.Length * 8) Expect(Bits(1) == 0);
        }
    }

    static void Expect(bool condition)
    {
        if (!condition) throw Unsupported();
    }

    public sealed class Writer
    {
        readonly int width, height, mbCount;
        readonly int[] layout;
        byte[]? reference;
        int frameNum, idrCount;
        bool headersSent;

        /// <summary>SPS and PPS, in Annex B.</summary>
        public byte[] Headers { get; }

        /// <summary>The largest access unit: headers, and every macroblock coded, all escaped.</summary>
        public int MaxFrameSize => (Headers.Length + 16 + mbCount * (MacroblockBytes + 8)) * 3 / 2;

        public Writer(int width, int height)
        {
            (this.width, this.height) = (width, height);
            int mbWidth = (width + 15) / 16, mbHeight = (height + 15) / 16;
            mbCount = mbWidth * mbHeight;
            layout = Layout(width, height, mbWidth, mbHeight);
            var sps = new BitWriter();
            sps.Bits(66, 8); // Baseline
            sps.Bits(0xC0, 8); // constraint_set0 and constraint_set1: Constrained Baseline
            sps.Bits(51, 8); // level 5.1
            sps.Ue(0); // seq_parameter_set_id
            sps.Ue(0); // log2_max_frame_num_minus4: frame_num has 4 bits
            sps.Ue(2); // pic_order_cnt_type: output order is decoding order
            sps.Ue(1); // max_num_ref_frames
            sps.Bits(0, 1); // gaps_in_frame_num_value_allowed_flag
            sps.Ue(mbWidth - 1);
            sps.Ue(mbHeight - 1);
            sps.Bits(3, 2); // frame_mbs_only_flag, direct_8x8_inference_flag
            var crop = mbWidth * 16 != width || mbHeight * 16 != height;
            sps.Bits(crop ? 1 : 0, 1);
            if (crop)
            {
                // Offsets count pairs of samples: left, right, top, bottom.
                sps.Ue(0); sps.Ue((mbWidth * 16 - width) / 2); sps.Ue(0); sps.Ue((mbHeight * 16 - height) / 2);
            }
            sps.Bits(0, 1); // vui_parameters_present_flag
            var pps = new BitWriter();
            pps.Ue(0); // pic_parameter_set_id
            pps.Ue(0); // seq_parameter_set_id
            pps.Bits(0, 2); // CAVLC, bottom_field_pic_order_in_frame_present_flag
            pps.Ue(0); // num_slice_groups_minus1
            pps.Ue(0); pps.Ue(0); // num_ref_idx_l0 and l1_default_active_minus1
            pps.Bits(0, 3); // weighted_pred_flag, weighted_bipred_idc
            pps.Ue(0); pps.Ue(0); pps.Ue(0); // pic_init_qp_minus26, pic_init_qs_minus26, chroma_qp_index_offset: se(0)
            pps.Bits(4, 3); // deblocking_filter_control_present_flag; no constrained intra, no redundant_pic_cnt
            Headers = [.. sps.Unit(SpsUnit), .. pps.Unit(PpsUnit)];
        }

        /// <summary>
        /// One access unit: an IDR of I_PCM macroblocks when asked or when there is no previous
        /// picture, else a P slice in which unchanged macroblocks are P_Skip. The first carries the headers.
        /// </summary>
        public byte[] Encode(byte[] nv12, bool keyFrame)
        {
            if (nv12.Length != width * height * 3 / 2) throw new SharpGenException(Result.InvalidArg, "Invalid NV12 size", null);
            var samples = new byte[layout.Length];
            for (var i = 0; i < samples.Length; i++) samples[i] = nv12[layout[i]];
            var idr = keyFrame || reference is null;
            frameNum = idr ? 0 : (frameNum + 1) % 16;
            var slice = new BitWriter();
            slice.Ue(0); // first_mb_in_slice
            slice.Ue(idr ? 7 : 5); // slice_type: I or P, as every slice of the picture
            slice.Ue(0); // pic_parameter_set_id
            slice.Bits(frameNum, 4);
            if (idr)
            {
                slice.Ue(idrCount++ % 2); // idr_pic_id differs between neighbouring IDRs
                slice.Bits(0, 2); // no_output_of_prior_pics_flag, long_term_reference_flag
            }
            else slice.Bits(0, 3); // num_ref_idx_active_override_flag, ref_pic_list_modification_flag_l0, adaptive_ref_pic_marking_mode_flag
            slice.Ue(0); // slice_qp_delta: se(0)
            slice.Ue(1); // disable_deblocking_filter_idc
            var skipped = 0;
            for (var mb = 0; mb < mbCount; mb++)
            {
                var block = samples.AsSpan(mb * MacroblockBytes, MacroblockBytes);
                if (!idr && block.SequenceEqual(reference.AsSpan(mb * MacroblockBytes, MacroblockBytes))) { skipped++; continue; }
                if (!idr) { slice.Ue(skipped); skipped = 0; } // mb_skip_run
                slice.Ue(idr ? 25 : 30); // mb_type I_PCM
                slice.Align();
                slice.Bytes(block);
            }
            if (skipped > 0) slice.Ue(skipped);
            reference = samples;
            var unit = slice.Unit(idr ? IdrSlice : Slice);
            if (headersSent) return unit;
            headersSent = true;
            return [.. Headers, .. unit];
        }
    }

    public sealed class Reader
    {
        int frameNumBits, mbWidth, mbHeight;
        int[] layout = [];
        bool pictureParameters;
        byte[]? reference;

        /// <summary>The coded size from the last SPS, or 0 before one.</summary>
        public int Width => mbWidth * 16;

        public int Height => mbHeight * 16;

        /// <summary>Decodes an access unit in Annex B into NV12 pictures at the coded size.</summary>
        public List<byte[]> Decode(byte[] data)
        {
            var pictures = new List<byte[]>();
            foreach (var unit in Units(data))
            {
                var bits = new BitReader(unit);
                Expect(bits.Bits(1) == 0);
                var referenceIdc = bits.Bits(2);
                var type = bits.Bits(5);
                if (type == 7) SequenceParameters(bits);
                else if (type == 8) PictureParameters(bits);
                else if (type is 1 or 5) pictures.Add(Picture(bits, type == 5, referenceIdc));
                else throw Unsupported();
            }
            return pictures;
        }

        /// <summary>The units' payloads, without start codes, trailing zeros and emulation prevention bytes.</summary>
        static List<byte[]> Units(byte[] data)
        {
            var starts = new List<int>();
            for (var i = 0; i + 2 < data.Length; i++)
                if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1) { starts.Add(i + 3); i += 2; }
            Expect(starts.Count > 0 && !data.AsSpan(0, starts[0] - 3).ContainsAnyExcept((byte)0));
            var units = new List<byte[]>();
            for (var j = 0; j < starts.Count; j++)
            {
                var end = j + 1 < starts.Count ? starts[j + 1] - 3 : data.Length;
                while (end > starts[j] && data[end - 1] == 0) end--;
                var unit = new List<byte>(end - starts[j]);
                var zeros = 0;
                foreach (var b in data.AsSpan(starts[j], end - starts[j]))
                {
                    if (zeros == 2 && b == 3) { zeros = 0; continue; }
                    unit.Add(b);
                    zeros = b == 0 ? zeros + 1 : 0;
                }
                units.Add(unit.ToArray());
            }
            return units;
        }

        void SequenceParameters(BitReader bits)
        {
            Expect(bits.Bits(8) == 66); // Baseline
            bits.Bits(16); // constraint flags, level
            Expect(bits.Ue() == 0); // seq_parameter_set_id
            frameNumBits = bits.Ue() + 4;
            Expect(frameNumBits <= 16 && bits.Ue() == 2); // pic_order_cnt_type
            bits.Ue(); // max_num_ref_frames
            bits.Bits(1); // gaps_in_frame_num_value_allowed_flag
            mbWidth = bits.Ue() + 1;
            mbHeight = bits.Ue() + 1;
            Expect(mbWidth <= 256 && mbHeight <= 256 && bits.Bits(1) == 1); // frame_mbs_only_flag
            bits.Bits(1); // direct_8x8_inference_flag
            if (bits.Bits(1) == 1) for (var i = 0; i < 4; i++) bits.Ue(); // cropping is left to the caller
            Expect(bits.Bits(1) == 0); // vui_parameters_present_flag
            bits.End();
            layout = Layout(Width, Height, mbWidth, mbHeight);
        }

        void PictureParameters(BitReader bits)
        {
            Expect(bits.Ue() == 0 && bits.Ue() == 0); // pic_ and seq_parameter_set_id
            Expect(bits.Bits(1) == 0); // CAVLC
            bits.Bits(1); // bottom_field_pic_order_in_frame_present_flag
            Expect(bits.Ue() == 0); // num_slice_groups_minus1
            bits.Ue(); bits.Ue(); // num_ref_idx_l0 and l1_default_active_minus1
            Expect(bits.Bits(1) == 0); // weighted_pred_flag
            bits.Bits(2); // weighted_bipred_idc
            bits.Ue(); bits.Ue(); bits.Ue(); // pic_init_qp_minus26, pic_init_qs_minus26, chroma_qp_index_offset
            Expect(bits.Bits(1) == 1); // deblocking_filter_control_present_flag: slices turn deblocking off
            bits.Bits(1); // constrained_intra_pred_flag
            Expect(bits.Bits(1) == 0); // redundant_pic_cnt_present_flag
            bits.End();
            pictureParameters = true;
        }

        byte[] Picture(BitReader bits, bool idr, int referenceIdc)
        {
            Expect(pictureParameters && mbWidth > 0 && bits.Ue() == 0); // first_mb_in_slice: one slice a picture
            var sliceType = bits.Ue();
            var predicted = sliceType is 0 or 5;
            Expect(sliceType is 2 or 7 || predicted && !idr);
            Expect(bits.Ue() == 0); // pic_parameter_set_id
            bits.Bits(frameNumBits); // frame_num
            if (idr) bits.Ue(); // idr_pic_id
            if (predicted)
            {
                if (bits.Bits(1) == 1) bits.Ue(); // num_ref_idx_active_override_flag
                Expect(bits.Bits(1) == 0); // ref_pic_list_modification_flag_l0
            }
            if (referenceIdc != 0)
            {
                if (idr) bits.Bits(2); // no_output_of_prior_pics_flag, long_term_reference_flag
                else Expect(bits.Bits(1) == 0); // adaptive_ref_pic_marking_mode_flag
            }
            bits.Ue(); // slice_qp_delta
            Expect(bits.Ue() == 1); // disable_deblocking_filter_idc
            var count = mbWidth * mbHeight;
            var samples = new byte[count * MacroblockBytes];
            Expect(!predicted || reference?.Length == samples.Length);
            for (var mb = 0; mb < count;)
            {
                if (predicted)
                {
                    var skipped = bits.Ue(); // mb_skip_run: P_Skip with no motion copies the reference
                    Expect(skipped <= count - mb);
                    reference.AsSpan(mb * MacroblockBytes, skipped * MacroblockBytes).CopyTo(samples.AsSpan(mb * MacroblockBytes));
                    if ((mb += skipped) == count) break;
                }
                Expect(bits.Ue() == (predicted ? 30 : 25)); // mb_type I_PCM
                bits.Bytes(MacroblockBytes).CopyTo(samples.AsSpan(mb++ * MacroblockBytes));
            }
            bits.End();
            if (referenceIdc != 0) reference = samples;
            var nv12 = new byte[samples.Length];
            for (var i = 0; i < samples.Length; i++) nv12[layout[i]] = samples[i];
            return nv12;
        }
    }
}
