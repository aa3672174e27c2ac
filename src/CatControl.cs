/*
 * Declares two interfaces: one for a CAT serial port with byte reads and writes, and one for CW
 * keying lines. Both interfaces expose DTR and RTS control and Close.
 */
namespace SelbeNix
{
	/// <summary>Antarmuka port CAT.</summary>
	public interface ICatPort
	{
		bool IsOpen { get; }
		int BytesToRead { get; }
		int Read(byte[] buffer, int offset, int count);
		void Write(byte[] buffer, int offset, int count);
		void DiscardInBuffer();
		void SetDtr(bool on);
		void SetRts(bool on);
		void Close();
	}
	/// <summary>Antarmuka jalur keying CW.</summary>
	public interface IKeyLines { bool Ready { get; } void SetDtr(bool on); void SetRts(bool on); void Close(); }
}
