/*
 * Builds a minimal GGUF model file byte by byte: a header, then 17 metadata key/value pairs for a
 * one-block llama network with a 259-token byte vocabulary, then twelve tensor descriptors with
 * data offsets, then the float data. The local helpers share one BinaryWriter and write in file
 * order. Padded and Pad keep the offsets in the descriptors in step with where the data actually
 * lands.
 */
using System.Text;

namespace Sollato.Tests;

/// <summary>
/// Writes a tiny llama-architecture GGUF file (16-dimensional, one block, byte-level vocabulary)
/// that LLamaSharp loads with LlamaSharpEmbeddingService's own ModelParams.
/// </summary>
public static class TinyEmbeddingModel
{
    private const int Embedding = 16;
    private const int FeedForward = 32;
    private const int Vocabulary = 259;
    private const int Alignment = 32;

    public static void Write(string path)
    {
        var tokens = new[] { "<unk>", "<s>", "</s>" }.Concat(Enumerable.Range(0, 256).Select(b => $"<0x{b:X2}>")).ToArray();
        (string Name, ulong[] Shape)[] tensors =
        [
            ("token_embd.weight", [Embedding, Vocabulary]),
            ("output_norm.weight", [Embedding]),
            ("output.weight", [Embedding, Vocabulary]),
            ("blk.0.attn_norm.weight", [Embedding]),
            ("blk.0.attn_q.weight", [Embedding, Embedding]),
            ("blk.0.attn_k.weight", [Embedding, Embedding]),
            ("blk.0.attn_v.weight", [Embedding, Embedding]),
            ("blk.0.attn_output.weight", [Embedding, Embedding]),
            ("blk.0.ffn_norm.weight", [Embedding]),
            ("blk.0.ffn_gate.weight", [Embedding, FeedForward]),
            ("blk.0.ffn_up.weight", [Embedding, FeedForward]),
            ("blk.0.ffn_down.weight", [FeedForward, Embedding]),
        ];

        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("GGUF"u8);
        writer.Write(3u);
        writer.Write((ulong)tensors.Length);
        // This is the metadata pair count. It must equal the number of Key calls below (17), or a
        // reader misparses everything after the metadata.
        writer.Write(17UL);

        void Key(string key, uint type)
        {
            String(key);
            writer.Write(type);
        }

        // GGUF strings are a 64-bit byte length followed by UTF-8 bytes.
        // BinaryWriter.Write(string) would write a 7-bit variable-length prefix instead, so this
        // helper is needed.
        void String(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            writer.Write((ulong)bytes.Length);
            writer.Write(bytes);
        }

        void U32(string key, uint value)
        {
            Key(key, 4);
            writer.Write(value);
        }

        Key("general.architecture", 8);
        String("llama");
        U32("general.alignment", Alignment);
        U32("llama.context_length", 2048);
        U32("llama.embedding_length", Embedding);
        U32("llama.block_count", 1);
        U32("llama.feed_forward_length", FeedForward);
        U32("llama.attention.head_count", 2);
        U32("llama.attention.head_count_kv", 2);
        U32("llama.rope.dimension_count", 8);
        Key("llama.attention.layer_norm_rms_epsilon", 6);
        writer.Write(1e-5f);
        Key("tokenizer.ggml.model", 8);
        String("llama");
        Key("tokenizer.ggml.tokens", 9);
        // An array value is its element type code, then the element count, then the elements. The
        // tokens here are strings, the scores are floats and the token types are 32-bit ints.
        writer.Write(8u);
        writer.Write((ulong)tokens.Length);
        foreach (var token in tokens)
        {
            String(token);
        }

        Key("tokenizer.ggml.scores", 9);
        writer.Write(6u);
        writer.Write((ulong)tokens.Length);
        foreach (var _ in tokens)
        {
            writer.Write(0f);
        }

        Key("tokenizer.ggml.token_type", 9);
        writer.Write(5u);
        writer.Write((ulong)tokens.Length);
        // There is one code per token: the three specials come first, then 256 identical codes for
        // the byte tokens. This keeps the sequence exactly as long as tokens.
        foreach (var type in new[] { 2, 3, 3 }.Concat(Enumerable.Repeat(6, 256)))
        {
            writer.Write(type);
        }

        U32("tokenizer.ggml.bos_token_id", 1);
        U32("tokenizer.ggml.eos_token_id", 2);
        U32("tokenizer.ggml.unknown_token_id", 0);

        ulong offset = 0;
        foreach (var (name, shape) in tensors)
        {
            String(name);
            writer.Write((uint)shape.Length);
            foreach (var dimension in shape)
            {
                writer.Write(dimension);
            }

            // Element type 0 is 32-bit float in GGML, which is why sizes below use four bytes per
            // element.
            writer.Write(0u);
            writer.Write(offset);
            // Offsets are relative to the aligned data section. For token_embd, 16 × 259 = 4144
            // floats = 16576 bytes, already a multiple of 32, so the next tensor starts at 16576.
            offset += Padded(4 * shape.Aggregate(1UL, (a, b) => a * b));
        }

        var random = new Random(7);
        // The data section must start on an alignment boundary, because the offsets are measured
        // from there.
        Pad(writer);
        foreach (var (name, shape) in tensors)
        {
            var count = shape.Aggregate(1UL, (a, b) => a * b);
            for (ulong i = 0; i < count; i++)
            {
                // Norm weights are 1, so the RMS norms only normalise. Other weights come from a
                // fixed seed, uniform in [-0.5, 0.5), which makes every written file identical.
                writer.Write(name.Contains("norm") ? 1f : random.NextSingle() - 0.5f);
            }

            Pad(writer);
        }
    }

    /// <summary>
    /// Rounds up to a multiple of Alignment: 100 gives (100 + 31) / 32 * 32 = 128, while 64 stays
    /// 64.
    /// </summary>
    private static ulong Padded(ulong size) => (size + Alignment - 1) / Alignment * Alignment;

    private static void Pad(BinaryWriter writer)
    {
        while (writer.BaseStream.Position % Alignment != 0)
        {
            writer.Write((byte)0);
        }
    }
}
