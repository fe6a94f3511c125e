/*
 * Talks to a server over the RCON protocol on one TCP connection held in fields. ConnectAsync
 * opens the socket, sends a login packet with the password and accepts only a reply carrying its
 * request id and type 2. SendCommandAsync then sends type-2 command packets, and
 * GetOnlinePlayersAsync runs "list" through it and parses names out of the text. Every packet is
 * framed by CreatePacket and read by ReadResponseAsync, whose reads go through a timed ReadAsync.
 * Any failed read, timeout or bad handshake calls Disconnect, after which ConnectAsync must be
 * called again. Replies are matched to commands only through the shared request counter, so calls
 * are meant to be awaited one at a time.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MinecraftServerManager.Services
{
    public class RconService : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        private string _host;
        private int _port;
        private string _password;
        private bool _connected;
        /// <summary>
        /// The id written into the next packet by CreatePacket; reset to 0 for the login packet,
        /// and raised by one before each command.
        /// </summary>
        private int _requestId;

        /// <summary>
        /// Both the flag set after a good handshake and the socket's own state must hold.
        /// </summary>
        public bool IsConnected => _connected && (_tcpClient?.Connected ?? false);

        public async Task<bool> ConnectAsync(string host, int port, string password)
        {
            _host = host;
            _port = port;
            _password = password;
            // The login packet goes out with id 0, and the reply is checked against that same
            // value.
            _requestId = 0;

            try
            {
                // A connection left from before (dropped by the server) is released first.
                Disconnect();
                _tcpClient = new TcpClient();
                // Besides the socket option, ReceiveTimeout also sets how long ReadAsync waits.
                _tcpClient.ReceiveTimeout = 5000;
                _tcpClient.SendTimeout = 5000;

                await _tcpClient.ConnectAsync(host, port);
                _stream = _tcpClient.GetStream();

                // Type 3 is the RCON login request, with the password as its body.
                byte[] authPacket = CreatePacket(3, password);
                await _stream.WriteAsync(authPacket, 0, authPacket.Length);
                await _stream.FlushAsync();

                var response = await ReadResponseAsync();
                // A server may send an empty value packet (type 0) before the auth reply.
                if (response != null && response.Type == 0) response = await ReadResponseAsync();
                if (response == null)
                {
                    Logger.Error("RCON握手失败：服务器未返回响应");
                    Disconnect();
                    return false;
                }

                // A type-2 reply echoing our id confirms the login; the protocol answers a wrong
                // password with id -1.
                if (response.RequestId == _requestId && response.Type == 2)
                {
                    _connected = true;
                    Logger.Info($"RCON连接成功: {host}:{port}");
                    return true;
                }
                else if (response.RequestId == -1)
                {
                    Logger.Error("RCON认证失败：密码错误");
                    Disconnect();
                    return false;
                }
                else
                {
                    // Any other reply leaves authentication unconfirmed, so the connection is not
                    // used.
                    Logger.Warn($"RCON返回未知响应: RequestId={response.RequestId}, Type={response.Type}");
                    Disconnect();
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"RCON连接失败: {host}:{port}");
                Disconnect();
                return false;
            }
        }

        public async Task<string> SendCommandAsync(string command)
        {
            // Null means not connected or failed, while a reply with no body gives an empty
            // string.
            if (!IsConnected) return null;

            try
            {
                // Each command gets the next id; a reply with an older id, left from an earlier
                // command, is read past rather than taken for this command's.
                _requestId++;
                byte[] packet = CreatePacket(2, command);
                await _stream.WriteAsync(packet, 0, packet.Length);
                await _stream.FlushAsync();

                var response = await ReadResponseAsync();
                while (response != null && response.RequestId != _requestId) response = await ReadResponseAsync();
                // A failed read closes the connection too.
                if (response == null) Disconnect();
                return response?.Body;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"RCON命令发送失败: {command}");
                Disconnect();
            }

            return null;
        }

        public async Task<List<PlayerInfo>> GetOnlinePlayersAsync()
        {
            var players = new List<PlayerInfo>();

            if (!IsConnected) return players;

            string response = await SendCommandAsync("list");
            if (string.IsNullOrEmpty(response)) return players;

            try
            {
                // Removes section-sign formatting codes, so "§eAlex" becomes "Alex".
                response = Regex.Replace(response, "\u00a7[0-9a-fk-or]", "").Trim();

                int colonIndex = -1;
                if (response.Contains("online:"))
                {
                    // "online:" is 7 characters, so +6 points at its colon; for "There are 2 of a
                    // max of 20 players online: Alex, Steve" the substring after it is "Alex,
                    // Steve".
                    colonIndex = response.LastIndexOf("online:") + 6;
                }
                else if (response.Contains(":"))
                {
                    int lastColon = response.LastIndexOf(':');
                    // A colon as the last character means an empty list, so colonIndex stays -1
                    // and no players are returned.
                    if (lastColon < response.Length - 1)
                        colonIndex = lastColon;
                }

                if (colonIndex >= 0 && colonIndex < response.Length)
                {
                    string playersList = response.Substring(colonIndex + 1).Trim();
                    if (!string.IsNullOrEmpty(playersList) && playersList != "0" && playersList != "0 ")
                    {
                        string[] playerNames = playersList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var name in playerNames)
                        {
                            string playerName = name.Trim().Replace(" ", "");
                            // Entries shorter than 2 characters or made only of digits are
                            // dropped, so stray counts are not taken for names.
                            if (!string.IsNullOrEmpty(playerName) && playerName.Length >= 2 && !playerName.All(c => char.IsDigit(c)))
                            {
                                // The list output gives no join time or address, so JoinTime is
                                // DateTime.MinValue and IPAddress holds the text RCON.
                                players.Add(new PlayerInfo
                                {
                                    PlayerName = playerName,
                                    IPAddress = "RCON",
                                    IsOnline = true,
                                    SkinUrl = "https://minotar.net/avatar/" + playerName + "/32",
                                    JoinTime = DateTime.MinValue
                                });
                            }
                        }
                    }
                }
            }
            catch { }

            return players;
        }

        private byte[] CreatePacket(int type, string body)
        {
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            // Size field 4 bytes, id 4, type 4, body, then two zero bytes; for "list" the packet
            // is 18 bytes.
            byte[] packet = new byte[14 + bodyBytes.Length];

            // The size counts everything after itself: id, type, body and the two terminators, so
            // 10 + body length.
            Array.Copy(BitConverter.GetBytes(10 + bodyBytes.Length), 0, packet, 0, 4);
            Array.Copy(BitConverter.GetBytes(_requestId), 0, packet, 4, 4);
            Array.Copy(BitConverter.GetBytes(type), 0, packet, 8, 4);
            Array.Copy(bodyBytes, 0, packet, 12, bodyBytes.Length);

            packet[12 + bodyBytes.Length] = 0;
            packet[13 + bodyBytes.Length] = 0;

            return packet;
        }

        private async Task<RconResponse> ReadResponseAsync()
        {
            try
            {
                byte[] header = new byte[12];
                // The header may come in pieces, so reading goes on until all 12 bytes are in; a
                // closed stream gives no response.
                int bytesRead = 0;
                while (bytesRead < 12)
                {
                    int read = await ReadAsync(header, bytesRead, 12 - bytesRead);
                    if (read <= 0) return null;
                    bytesRead += read;
                }

                int size = BitConverter.ToInt32(header, 0);
                int requestId = BitConverter.ToInt32(header, 4);
                int type = BitConverter.ToInt32(header, 8);

                // Takes away the id, type and two terminators; a size of 14 leaves a 4-byte body.
                int bodyLength = size - 10;
                if (bodyLength > 0)
                {
                    using (var body = new MemoryStream())
                    {
                        // Reads in chunks of at most 4096 bytes, so a large size does not allocate
                        // one large buffer.
                        byte[] buffer = new byte[Math.Min(bodyLength, 4096)];
                        int remaining = bodyLength;
                        while (remaining > 0)
                        {
                            bytesRead = await ReadAsync(buffer, 0, Math.Min(buffer.Length, remaining));
                            // If the stream ends early, the body read so far is still returned.
                            if (bytesRead <= 0) break;
                            body.Write(buffer, 0, bytesRead);
                            remaining -= bytesRead;
                        }

                        byte[] trailer = new byte[2];
                        // Consumes the two zero bytes so the next read starts on a packet header.
                        await ReadAsync(trailer, 0, 2);

                        return new RconResponse
                        {
                            RequestId = requestId,
                            Type = type,
                            Body = Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length).TrimEnd('\0')
                        };
                    }
                }

                // A packet without a body still carries its two terminators, which are read past
                // here.
                await ReadAsync(new byte[2], 0, 2);
                return new RconResponse { RequestId = requestId, Type = type, Body = "" };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "读取RCON响应失败");
                // Callers treat null as a failed read, and the command and login paths then
                // disconnect.
                return null;
            }
        }

        /// <summary>
        /// NetworkStream.ReadAsync ignores ReceiveTimeout: a read still waiting when it has passed
        /// closes the connection and fails, so a server that never answers cannot hang a caller.
        /// </summary>
        private async Task<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            var read = _stream.ReadAsync(buffer, offset, count);
            // The read keeps running after the delay wins; Disconnect disposes the stream under
            // it.
            if (await Task.WhenAny(read, Task.Delay(_tcpClient.ReceiveTimeout)) != read)
            {
                Disconnect();
                throw new TimeoutException("RCON响应超时");
            }
            return await read;
        }

        /// <summary>
        /// Clears both fields after disposing, so a second call does nothing further and
        /// IsConnected turns false.
        /// </summary>
        public void Disconnect()
        {
            _connected = false;
            _stream?.Dispose();
            _tcpClient?.Dispose();
            _stream = null;
            _tcpClient = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// One decoded packet: the echoed request id, the packet type and the body text with its
        /// terminators removed.
        /// </summary>
        private class RconResponse
        {
            public int RequestId { get; set; }
            public int Type { get; set; }
            public string Body { get; set; }
        }
    }
}
