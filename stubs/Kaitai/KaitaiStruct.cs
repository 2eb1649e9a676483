// Stand-in for the Kaitai Struct runtime, written from its callers (the generated code in 002_D2Data/src/Kaitai).
namespace Kaitai;

/// <summary>Base of every generated record: holds the stream it is read from.</summary>
public abstract class KaitaiStruct
{
    protected KaitaiStream m_io;

    protected KaitaiStruct(KaitaiStream io)
    {
        m_io = io;
    }

    public KaitaiStream M_Io => m_io;
}
