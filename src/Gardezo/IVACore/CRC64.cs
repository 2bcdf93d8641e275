/*
 * Keeps a running 64-bit CRC in CRC, which starts at zero and is never reset here, feeding each
 * byte through a 16-entry table as two nibbles.
 */
namespace Gardezo.IVACore
{
	public class CRC64
	{
		static readonly ulong[] TABLE = {
			0UL,8851949072701294969UL,17703898145402589938UL,10333669153493130123UL,
			13851072938616403599UL,13465927519055396854UL,3857338458010461309UL,5715195658523061508UL,
			12333367839138578037UL,15127763206205961996UL,6816212484437830791UL,2612226237385041406UL,
			7714676916020922618UL,1281407202545942915UL,11430391317046123016UL,16463076249205199729UL 
		};

		public ulong CRC;  // CRC register

		public ulong Update(byte c)
		{
			return Update(new byte[] { c }, 1);
		}

		public ulong Update(byte[] p, ulong length)    // update CRC with n bytes
		{
			for (ulong i = 0; i < length; i++)
			{
				for (byte j = 0; j<2; j++)
				{
					// For j=0 this is the low nibble and for j=1 the high one; the 0x0F mask on
					// the next line drops the other bits.
					byte c=(byte)(p[i]>>(4*j));
					CRC = (CRC >> 4) ^ (TABLE[((byte)CRC ^ c) & 0x0F]);
				}
			}
			return CRC;
		}
	}
}
