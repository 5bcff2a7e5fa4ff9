/*
 * Sends a list of check results to an NSCA server over one TCP connection, all inside the
 * constructor. The server first sends a 128-byte IV and a 4-byte timestamp, and read_init_packet
 * stores them in received_iv and packet_timestamp for every later packet. Each check is written
 * into a 720-byte buffer that starts filled with random bytes. Its CRC-32 is computed with the CRC
 * field set to zero and then written back. The buffer is XORed with the IV when that mode is
 * chosen, then sent. Any exception ends the run and is reported through the good flag.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Text;

public class Nsca_send {

    private struct init_packet_struct {
        public byte[] iv;
        public uint timestamp;

        public init_packet_struct(uint i) {
            timestamp = i;
            iv = new byte[TRANSMITTED_IV_SIZE];
        }
    }

    /// <summary>
    /// The constructor fixes the byte arrays at 64, 128 and 512 bytes, and get_byte leaves a zero
    /// terminator in each one.
    /// </summary>
    private struct data_packet_struct {
        public short packet_version;
        public uint crc32_value;
        public uint timestamp;
        public short return_code;
        public byte[] host_name;
        public byte[] svc_description;
        public byte[] plugin_output;
    }
    /// <summary>
    /// Shared by all instances and refilled by every constructor call before any CRC is computed.
    /// </summary>
    static uint[] crc32_table = new uint[256];
    #region constants
    const int STATE_UNKNOWN = 3;
    const int STATE_CRITICAL = 2;
    const int STATE_WARNING = 1;
    const int STATE_OK = 0;
    const int DEFAULT_SOCKET_TIMEOUT = 10;
    const int MAX_INPUT_BUFFER = 2048;
    const int MAX_HOST_ADDRESS_LENGTH = 256;
    const int MAX_HOSTNAME_LENGTH = 64;
    const int MAX_DESCRIPTION_LENGTH = 128;
    const int MAX_PLUGINOUTPUT_LENGTH = 512;
    const int MAX_PASSWORD_LENGTH = 512;
    public const int ENCRYPT_NONE = 0;
    public const int ENCRYPT_XOR = 1;
    const int TRANSMITTED_IV_SIZE = 128;
    const int NSCA_PACKET_VERSION_3 = 3;
    const int NSCA_PACKET_VERSION_2 = 2;
    const int NSCA_PACKET_VERSION_1 = 1;

    #endregion
    #region declarations
    byte[] received_iv;
    uint packet_timestamp;
    int encryp_type = ENCRYPT_XOR;
    TcpClient mysocket;
    #endregion
    /// <summary>
    /// timeout is in seconds. good starts true, and the catch sets it false on any exception, such
    /// as a refused connection, a missing greeting or a failed write, and the remaining checks are
    /// then not sent.
    /// </summary>
    public Nsca_send(string server, int port, int encryption_type, int timeout, ArrayList ck_list, out bool good) {
        try {


            good = true;
            encryp_type = encryption_type;
            generate_crc32_table();
            mysocket = new TcpClient(server, port);


            if (mysocket == null) {
                return;
            }
            NetworkStream sock = mysocket.GetStream();
            mysocket.SendTimeout = timeout * 1000;
            mysocket.ReceiveTimeout = timeout * 1000;
            read_init_packet(sock);
            // read_init_packet leaves received_iv null when fewer than 132 bytes arrive in one
            // read, so this turns a short or failed greeting into a failure.
            if (received_iv == null) {
                throw new Exception("no init packet from the NSCA server");
            }
            encrypt_init();


            data_packet_struct mypacket;
            mypacket = new data_packet_struct();
            mypacket.host_name = new byte[MAX_HOSTNAME_LENGTH];
            mypacket.svc_description = new byte[MAX_DESCRIPTION_LENGTH];
            mypacket.plugin_output = new byte[MAX_PLUGINOUTPUT_LENGTH];
            // 720 bytes = 2 version + 2 padding + 4 CRC + 4 timestamp + 2 return code + 64 host +
            // 128 description + 512 output + 2 padding, which matches the offsets in
            // convert_to_out.
            byte[] temp = new byte[720];


            for (int count = 0; count < ck_list.Count; count++) {
                Check_output c = (Check_output)ck_list[count];
                mypacket.timestamp = packet_timestamp;
                mypacket.packet_version = NSCA_PACKET_VERSION_3;
                mypacket.return_code = (short)c.return_code;

                get_byte(c.host_name, mypacket.host_name);
                get_byte(c.svc_description, mypacket.svc_description);
                get_byte(c.plugin_output, mypacket.plugin_output);
                mypacket.crc32_value = 0;

                // Because of the random fill, the padding and the bytes after each field's
                // terminator are noise, but the CRC still covers them because it is taken over all
                // 720 bytes.
                new Random().NextBytes(temp);
                // The first pass writes the fields with crc32_value zero so the checksum is taken
                // over a zeroed CRC slot, and the second pass writes the same fields again plus
                // the stored CRC.
                convert_to_out(temp, mypacket);
                mypacket.crc32_value = calc_crc32(temp, temp.Length);
                convert_to_out(temp, mypacket);


                // Encryption comes after the CRC, so the checksum is over the plain packet.
                encrypt_buff(temp);
                sock.Write(temp, 0, temp.Length);

            } // end of for loop

            mysocket.Close();
        } catch {
            good = false;
        }
    } // end constructor

    void generate_crc32_table() {
        try {
            uint crc;  // remainder
            uint poly;
            short i, j;
            // Reflected CRC-32 table: each entry is byte i run through 8 shift rounds with this
            // polynomial. For i = 128, seven plain shifts leave 1 and the eighth gives exactly
            // 0xEDB88320.
            poly = 0xEDB88320;
            // initialize crc table
            for (i = 0; i < 256; i++) {
                // init crc
                crc = (uint)i;
                // read 8 bits one at a time
                for (j = 8; j > 0; j--) {
                    if (Convert.ToBoolean(crc & 1)) // same as if(crc & 1)
                        crc = (crc >> 1) ^ poly;
                    else
                        crc >>= 1;
                }
                crc32_table[i] = crc;
            } // end for loop
        } catch { }
    }

    /// <summary>
    /// Table-driven CRC-32 that starts from 0xFFFFFFFF and is inverted at the end, and
    /// generate_crc32_table must have run first. Only the first buff_size bytes count, and an
    /// exception yields 0xFFFFFFFF.
    /// </summary>
    public uint calc_crc32(byte[] buffer, int buff_size) {
        try {
            uint crc;
            int this_char;
            int current_index;
            crc = 0xFFFFFFFF;
            for (current_index = 0; current_index < buff_size; current_index++) {
                this_char = buffer[current_index];
                crc = ((crc >> 8) & 0x00FFFFFF) ^ crc32_table[(crc ^ this_char) & 0xFF];
            }
            return crc ^ 0xFFFFFFFF;
        } catch { }
        return 0xFFFFFFFF;
    }

    void read_init_packet(NetworkStream sock) {
        try {
            byte[] buff = new byte[MAX_INPUT_BUFFER];
            // The 132-byte greeting must come in a single Read, and a partial read counts as no
            // greeting and leaves received_iv unset.
            if (sock.Read(buff, 0, TRANSMITTED_IV_SIZE + sizeof(uint)) < TRANSMITTED_IV_SIZE + sizeof(uint)) {
                return;
            }


            init_packet_struct ips = convert_to_init_packet(buff);
            received_iv = ips.iv;
            packet_timestamp = ips.timestamp;

        } catch { }
    }


    char convert_to_char(byte b) {
        return Convert.ToChar(b);
    }

    init_packet_struct convert_to_init_packet(byte[] b) {

        try {
            int count;
            init_packet_struct pk = new init_packet_struct(0);

            int curb = 0;

            for (count = 0; count < TRANSMITTED_IV_SIZE; count++) {
                pk.iv[count] = b[curb];
                curb++;
            }
            pk.timestamp = 0;

            // The timestamp is big-endian, so bytes 5F 00 00 01 after the IV give 0x5F000001.
            pk.timestamp |= b[curb];
            curb++;
            for (count = 0; count < 3; count++) {

                pk.timestamp <<= 8;

                pk.timestamp |= b[curb];
                curb++;

            } // for loop end






            return pk;
        } catch { }
        return new init_packet_struct(0);
    }

    void encrypt_init() {
        if (encryp_type == ENCRYPT_XOR) {
        } else if (encryp_type == ENCRYPT_NONE) {
        } else {
        }



    }
    /// <summary>
    /// Writes big-endian fields at fixed offsets into t. data is a struct copy, but its arrays are
    /// the caller's, and only t is written.
    /// </summary>
    void convert_to_out(byte[] t, data_packet_struct data) {
        try {
            int count, curb;
            short s = 0;
            uint u = 0;


            // First populate version
            curb = 0;
            s = data.packet_version;
            t[curb] = (byte)((s & 0xFF00) >> 8);
            curb++;
            t[curb] = (byte)(s & (0x00FF));
            curb++;
            // Now populate the crc value
            curb = 4;
            u = data.crc32_value;
            t[curb] = (byte)((u & 0xFF000000) >> 24);
            curb++;
            t[curb] = (byte)((u & 0x00FF0000) >> 16);
            curb++;
            t[curb] = (byte)((u & 0x0000FF00) >> 8);
            curb++;
            t[curb] = (byte)((u & 0x000000FF));
            curb++;

            // Fill in the timestamp
            curb = 8;
            u = data.timestamp;
            t[curb] = (byte)((u & 0xFF000000) >> 24);
            curb++;
            t[curb] = (byte)((u & 0x00FF0000) >> 16);
            curb++;
            t[curb] = (byte)((u & 0x0000FF00) >> 8);
            curb++;
            t[curb] = (byte)((u & 0x000000FF));
            curb++;

            // Fill in the return code
            curb = 12;
            s = data.return_code;
            t[curb] = (byte)((s & 0xFF00) >> 8);
            curb++;
            t[curb] = (byte)(s & (0x00FF));
            curb++;

            // Fill in the hostname
            curb = 14;
            // Copies up to the first zero byte, and get_byte puts one inside each array, so the
            // text plus terminator stays within the field's slot, for example host bytes 14 to 77.
            for (count = 0; data.host_name[count] != 0; count++) {
                t[curb] = data.host_name[count];
                curb++;
            }
            t[curb] = 0;

            // Fill in the service Description
            curb = 78;
            for (count = 0; data.svc_description[count] != 0; count++) {
                t[curb] = data.svc_description[count];
                curb++;
            }
            t[curb] = 0;

            // Fill in the plugin output
            curb = 206;
            for (count = 0; data.plugin_output[count] != 0; count++) {
                t[curb] = data.plugin_output[count];
                curb++;
            }
            t[curb] = 0;

        } catch { }
    }

    /// <summary>
    /// XORs every byte with the IV and repeats the IV every 128 bytes, so byte 200 uses
    /// received_iv[72]. With ENCRYPT_NONE or any other type the buffer is left as it is.
    /// </summary>
    public void encrypt_buff(byte[] buffer) {
        try {
            if (encryp_type == ENCRYPT_NONE) {
                return;
            }
            if (encryp_type == ENCRYPT_XOR) {
                int b;
                int ivb;

                ivb = 0;
                for (b = 0; b < buffer.Length; b++) {
                    if (ivb >= TRANSMITTED_IV_SIZE) {
                        ivb = 0;
                    }
                    buffer[b] = (byte)(buffer[b] ^ received_iv[ivb]);
                    ivb++;
                } //for loop end
                return;
            }
        } catch { }


    }

    string get_str(byte[] b) {
        return Encoding.ASCII.GetString(b, 0, b.Length);

    }

    /// <summary>
    /// Copies s as ASCII into bits and zero-fills the rest. A string as long as the buffer or
    /// longer is cut so the last byte is a terminator, so a 70-character host name in the 64-byte
    /// field keeps 63 characters. A null s throws inside the try and leaves bits holding the
    /// previous check's bytes.
    /// </summary>
    void get_byte(string s, byte[] bits) {
        try {
            int curbit = 0;
            if (s.Length < bits.Length) {
                foreach (byte d in Encoding.ASCII.GetBytes(s)) {
                    bits[curbit++] = d;
                }

                while (curbit < bits.Length) {
                    bits[curbit++] = 0;
                }
            } else {
                foreach (byte d in Encoding.ASCII.GetBytes(s)) {
                    bits[curbit++] = d;
                    if (curbit == bits.Length) {
                        bits[curbit - 1] = 0;
                        break;
                    }

                }
            }

        } catch { }
    }

    void clear_buffer(byte[] b) {
        int i = 0;
        while (i < b.Length) {
            b[i++] = 0;
        }
    }

    void clear_packet(data_packet_struct data) {
        data.crc32_value = 0;
        data.packet_version = 0;
        data.return_code = 0;
        data.timestamp = 0;
        clear_buffer(data.host_name);
        clear_buffer(data.svc_description);
        clear_buffer(data.plugin_output);
    }
}
