/*
 * Loads, saves and queries a network of text nodes joined by triples of parent, "with" node and
 * child, keyed by integer id with node 0 as the root. Read inspects the first byte and hands the
 * stream to either the binary version 1 reader or the JSON version 2 reader. Both readers fill
 * Nodes, raise NextId past the largest id seen and link nodes through Node methods, then call
 * CheckState. Write produces an HTML page that embeds the JSON in a script, and ReadSia2 can read
 * that page back. Save, change detection and garbage collection all work from the Nodes dictionary
 * and the child and parent links held by each node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Text;
using System.Linq;
using GarsaNo;

namespace Sia
{
    public class Network
    {
        /// <summary>
        /// True once the network was loaded from a named file or given a name by SaveAs. Networks
        /// built by the parameterless constructor or by NewNetwork have an empty Filename.
        /// </summary>
        public bool HasFilename
        {
            get
            {
                return Filename != "";
            }
        }
        /// <summary>
        /// Next id that NewNode hands out. Readers raise it to one more than the largest id loaded,
        /// so CheckState can require every id to lie in [0, NextId).
        /// </summary>
        int NextId = 0;
        public Dictionary<int, Node> Nodes = new Dictionary<int,Node>();
        public Node Root;
        public string Filename { get; private set; } = "";

        /// <summary>
        /// The root takes id 0 because NextId starts at 0, which matches the readers' rule that id
        /// 0 is the root.
        /// </summary>
        public Network()
        {
            this.Root = NewNode("root");
        }

        /// <summary>
        /// Ids are taken in increasing order and are never reused within one Network, even after
        /// nodes are removed. The duplicate check guards the rule that NextId is always above every
        /// key in Nodes.
        /// </summary>
        public Node NewNode(string content = "")
        {
            var id = NextId++;
            if (Nodes.ContainsKey(id))
            {
                throw new LogicException("NextId already taken in Network");
            }

            var node = new Node(this, id, content);
            Nodes[id] = node;
            return node;
        }

        /// <summary>
        /// Filename is set only after Read returns, so a file that fails to parse leaves no name
        /// behind.
        /// </summary>
        public Network(string filename)
        {
            using (Stream stream = new FileStream(filename, FileMode.Open))
            {
                Read(stream);
            }
            this.Filename = filename;
        }

        public Network(Stream stream, string filename)
        {
            Read(stream);
            this.Filename = filename;
        }

        /// <summary>
        /// Version 1 files begin with a little-endian chunk type, so the first byte is 255 for
        /// Header (-1), 1 for Concept or 0 for End. Anything else is treated as version 2 text.
        /// Both branches seek back to the start, so the stream must support seeking.
        /// </summary>
        public void Read(Stream stream)
        {
            var b = stream.ReadByte();
            if (b == 0 || b == 1 || b == 255)
            {
                stream.Seek(0, SeekOrigin.Begin);
                ReadSia1(stream);
                return;
            }
            stream.Seek(0, SeekOrigin.Begin);
            ReadSia2(stream);
        }

        /// <summary>
        /// Consumes bytes up to and including the next newline, or up to end of stream, leaving the
        /// stream at the start of the next line.
        /// </summary>
        public void SkipTillEol(Stream stream)
        {
            for (;;)
            {
                var b = stream.ReadByte();
                if (b == '\n')
                {
                    return;
                }
                if (b == -1)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Accepts either bare JSON that starts with '{' or the HTML page made by Write. The JSON
        /// object has to list its properties in the fixed order file, version, nodes, triples.
        /// </summary>
        public void ReadSia2(Stream stream)
        {
            var firstByte = stream.ReadByte();
            if (firstByte == '{')
            {
                // Puts the '{' back so that the JSON reader sees the whole object.
                stream.Seek(-1, SeekOrigin.Current);
            }
            else
            {
                // The text Write places in front of the JSON inside the page's script.
                var pat = new byte[]
                {
                    (byte)'v', (byte)'a', (byte)'r', (byte)' ', (byte)'d', (byte)'a', (byte)'t', (byte)'a', (byte)' ', (byte)'=', (byte)' '
                };
                bool found = false;

                // Compares each line from its first byte against the pattern and skips the rest of
                // the line on the first mismatch. When the whole pattern matches, the stream is
                // left right after "var data = ", where the JSON starts.
                while (!found)
                {
                    int i = 0;
                    bool matching = true;
                    do
                    {
                        var b = stream.ReadByte();
                        if (b == -1)
                        {
                            throw new Exception("Could not find start of data");
                        }
                        if (pat[i] != b)
                        {
                            SkipTillEol(stream);
                            matching = false;
                            break;
                        }
                        i += 1;
                    } while (i != pat.Length);

                    found = matching;
                }
            }

            using (var jsonReader = new JsonTextReader(new StreamReader(stream)))
            {
                JsonUtil.ReadToken(jsonReader, JsonToken.StartObject);
                if ((string)JsonUtil.ReadToken(jsonReader, JsonToken.PropertyName) != "file")
                {
                    throw new Exception("Expected 'file' property");
                }
                var fileType = (string)JsonUtil.ReadToken(jsonReader, JsonToken.String);
                if (fileType != FILE_TYPE)
                {
                    throw new Exception($"Expected file type '{FILE_TYPE}' not '{fileType}'");
                }
                if ((string)JsonUtil.ReadToken(jsonReader, JsonToken.PropertyName) != "version")
                {
                    throw new Exception("Expected 'version' property");
                }
                // Files from older versions are accepted. Only a version above CURRENT_VERSION (5)
                // is rejected.
                if ((int)(long)JsonUtil.ReadToken(jsonReader, JsonToken.Integer) > CURRENT_VERSION)
                {
                    throw new Exception("You need a newer version is Sia to read this file");
                }
                if ((string)JsonUtil.ReadToken(jsonReader, JsonToken.PropertyName) != "nodes")
                {
                    throw new Exception("Expected 'nodes' property");
                }
                JsonUtil.ReadToken(jsonReader, JsonToken.StartArray);
                for (;;)
                {
                    if (!JsonUtil.MoreArray(jsonReader))
                    {
                        break;
                    }

                    // Read [id, content] NodeData
                    if (jsonReader.TokenType != JsonToken.StartArray)
                    {
                        throw new Exception("Expected [ of [ID, CONTENT]");
                    }
                    // Ids may appear in any order. NextId follows the largest one, so ids 0, 7, 3
                    // leave NextId at 8.
                    int? id = jsonReader.ReadAsInt32();
                    if (!id.HasValue)
                    {
                        throw new Exception("Invalid syntax, expected ID of [ID, CONTENT]");
                    }
                    if (id >= NextId)
                    {
                        this.NextId = id.Value + 1;
                    }
                    string content = jsonReader.ReadAsString();
                    if (content == null)
                    {
                        throw new Exception("Invalid syntax, expected CONTENT of [ID, CONTENT]");
                    }
                    JsonUtil.ReadToken(jsonReader, JsonToken.EndArray);
                    var node = new Node(this, id.Value, content);

                    // The id is checked only after the whole [id, content] entry has been read, so
                    // the error is raised with the reader positioned after that entry.
                    if (Nodes.ContainsKey(id.Value))
                    {
                        throw new Exception($"Duplidate node id {id.Value}");
                    }
                    Nodes[(int)id] = node;
                    // Whichever node carries id 0 becomes the root, and the check after the loop
                    // requires that such a node exists.
                    if (id == 0)
                    {
                        this.Root = node;
                    }
                }
                if (Root == null)
                {
                    throw new Exception("No root node (id = 0)");
                }

                // Read Triples
                if ((string)JsonUtil.ReadToken(jsonReader, JsonToken.PropertyName) != "triples")
                {
                    throw new Exception("Expected 'triples' property");
                }

                JsonUtil.ReadToken(jsonReader, JsonToken.StartArray);
                for (;;)
                {
                    if (!JsonUtil.MoreArray(jsonReader))
                    {
                        break;
                    }

                    // Read [parentId, withId, childId, childIndex?] TripleData 
                    if (jsonReader.TokenType != JsonToken.StartArray)
                    {
                        throw new Exception("Expected [ of [PARENT, WITH, CHILD, CHILD_INDEX]");
                    }
                    int? parentId = jsonReader.ReadAsInt32();
                    if (!parentId.HasValue)
                    {
                        break;
                    }
                    Node parent;
                    // Every id in a triple must refer to a node from the nodes array, which is why
                    // the nodes are read first.
                    if (!Nodes.TryGetValue(parentId.Value, out parent))
                    {
                        throw new Exception($"Invalid parent Node id {parentId}");
                    }

                    int? withId = jsonReader.ReadAsInt32();
                    if (!withId.HasValue)
                    {
                        throw new Exception("Invalid syntax, expected WITH of [PARENT, WITH, CHILD, CHILD_INDEX]");
                    }
                    Node with;
                    if (!Nodes.TryGetValue(withId.Value, out with))
                    {
                        throw new Exception($"Invalid with Node id {withId}");
                    }

                    int? childId = jsonReader.ReadAsInt32();
                    if (!childId.HasValue)
                    {
                        throw new Exception("Invalid syntax, expected CHILD of [PARENT, WITH, CHILD, CHILD_INDEX]");
                    }
                    Node child;
                    if (!Nodes.TryGetValue(childId.Value, out child))
                    {
                        throw new Exception($"Invalid child Node id {childId}");
                    }

                    int? childIndex;
                    // The fourth element is optional. If it is present it must be an integer, and
                    // the closing bracket is then read explicitly.
                    if (JsonUtil.MoreArray(jsonReader))
                    {
                        // must have an index 

                        if (jsonReader.TokenType != JsonToken.Integer)
                        {
                            throw new Exception($"Expected int as CHILD_INDEX");
                        }
                        childIndex = (int)(long)jsonReader.Value;
                        JsonUtil.ReadToken(jsonReader, JsonToken.EndArray);
                    }
                    else
                    {
                        childIndex = null;
                    }

                    // The parent's child links are appended in file order. The child's parent link
                    // is put at the stored index when one is given, or appended otherwise.
                    Triple triple = new Triple(parent, with, child);
                    parent.LoadNextChildLink(triple);
                    if (!childIndex.HasValue)
                    {
                        child.LoadNextParentLink(triple);
                    }
                    else
                    {
                        child.LoadParentLink(triple, childIndex.Value);
                    }
                }
                JsonUtil.ReadToken(jsonReader, JsonToken.EndObject);

                CheckState();
            }
        }

        /// <summary>
        /// Assembles four bytes, least significant first. For example, bytes 01 02 00 00 give 513,
        /// and FF FF FF FF gives -1 because the top byte lands in the sign bit.
        /// </summary>
        public int ReadSiav1_LsbInt32(Stream stream)
        {
            int a = stream.ReadByte();
            if (a == -1)
            {
                throw new Exception("EOF reading stream");
            }
            int b = stream.ReadByte();
            if (b == -1)
            {
                throw new Exception("EOF reading stream");
            }
            int c = stream.ReadByte();
            if (c == -1)
            {
                throw new Exception("EOF reading stream");
            }
            int d = stream.ReadByte();
            if (d == -1)
            {
                throw new Exception("EOF reading stream");
            }
            return d << 24 | c << 16 | b << 8 | a;
        }

        /// <summary>
        /// Version 1 strings are a 32-bit byte count followed by that many UTF-8 bytes. Lengths
        /// below zero or above ten million bytes are rejected before the buffer is allocated.
        /// </summary>
        public string ReadSiav1_String(Stream stream)
        {
            var length = this.ReadSiav1_LsbInt32(stream);
            if (length < 0 || length > 10000000)
            {
                throw new Exception($"invalid string length, {length}, reading steram ");
            }
            var buffer = new byte[length];
            if (stream.Read(buffer, 0, length) != length)
            {
                throw new Exception($"Can not read {length} bytes from stream");
            }
            var decoder = Encoding.UTF8.GetDecoder();
            var charLength = decoder.GetCharCount(buffer, 0, length);
            char[] chars = new char[charLength];
            // Passing true flushes the decoder, so a multi-byte sequence cut off at the end of the
            // buffer is still counted in the result.
            var check = decoder.GetChars(buffer, 0, length, chars, 0, true);
            if (check != charLength)
            {
                throw new Exception($"Could not decode {charLength} chars, decoded {check}");
            }

            return new string(chars);
        }

        /// <summary>
        /// Version 1 ids are remapped: -1 becomes 0 (the root) and every other id k becomes k + 2.
        /// This frees id 1 for an empty-content node that stands in as the "with" of plain links,
        /// so a version 1 concept 0 becomes node 2.
        /// </summary>
        public void ReadSia1(Stream stream)
        {
            Node emptyString = new Node(this, 1, "");
            this.Nodes.Add(1, emptyString);
            NextId = 2;

            bool done = false;
            // Chunks are read until an End chunk. Each chunk starts with its Siav1ChunkType as a
            // little-endian int.
            while (!done)
            {
                int c = ReadSiav1_LsbInt32(stream);
                switch ((Siav1ChunkType)c)
                {
                    case Siav1ChunkType.Header:
                        this.ReadSiav1_Header(stream);
                        break;
                    case Siav1ChunkType.Concept:
                        ReadSiav1_Concept(stream);
                        break;
                    case Siav1ChunkType.ChildLink:
                        ReadSiav1_ChildLink(stream, emptyString);
                        break;
                    case Siav1ChunkType.End:
                        done = true;
                        break;
                    case Siav1ChunkType.ParentLink:
                        throw new Exception("Invalid ParentLink we ignore the parent link section");
                    // The three ints of a ParentLinkRef are read and thrown away, because AddChild
                    // on ChildLink chunks already builds the links.
                    case Siav1ChunkType.ParentLinkRef:
                        ReadSiav1_LsbInt32(stream);
                        ReadSiav1_LsbInt32(stream);
                        ReadSiav1_LsbInt32(stream);
                        break;
                    default:
                        throw new Exception($"Invalid Siav1 chunk type{c}");
                }
            }
            if (Root == null)
            {
                throw new Exception("No root node (id -1)");
            }

            CheckState();
        }

        public IEnumerable<Node> GetNodes()
        {
            return this.Nodes.Values;
        }

        /// <summary>
        /// Returns the first node whose content matches exactly, or creates a new node with that
        /// content when there is none.
        /// </summary>
        public Node GetNode(string content)
        {
            var nodes = this.FindNodes(content);
            if (nodes.IsEmpty())
            {
                return NewNode(content);
            }
            return nodes.First();
        }

        /// <summary>
        /// Applies the same id remapping as ReadSia1. For example, stored id 5 becomes 7, and
        /// NextId rises to 8 if it was lower.
        /// </summary>
        void ReadSiav1_Concept(Stream stream)
        {
            int k = this.ReadSiav1_LsbInt32(stream);
            if (k < -1)
            {
                throw new Exception($"Invalid Concept id {k}");
            }
            if (k == -1)
            {
                k = 0;
            }
            else
            {
                k += 2;
            }
            if (Nodes.ContainsKey(k))
            {
                throw new Exception($"Duplicate Concept id {k}");
            }
            // Because the duplicate check runs before the string is read, a rejected chunk leaves
            // its content unread in the stream.
            string content = this.ReadSiav1_String(stream);
            var node = new Node(this, k, content);
            Nodes.Add(k, node);
            if (k == 0)
            {
                this.Root = node;
            }
            if (k >= this.NextId)
            {
                this.NextId = k + 1;
            }

        }

        /// <summary>
        /// Reads the parent, with and child ids in that order and remaps each one. All three must
        /// name concepts that were read earlier in the stream.
        /// </summary>
        void ReadSiav1_ChildLink(Stream stream, Node emptyString)
        {
            int parentId = this.ReadSiav1_LsbInt32(stream);
            if (parentId == -1)
            {
                parentId = 0;
            }
            else
            {
                parentId += 2;
            }
            Node parent;
            if (!Nodes.TryGetValue(parentId, out parent))
            {
                throw new Exception($"Invalid Concept id {parentId}");
            }

            int withId = this.ReadSiav1_LsbInt32(stream);
            if (withId == -1)
            {
                withId = 0;
            }
            else
            {
                withId += 2;
            }
            Node with;

            if (!Nodes.TryGetValue(withId, out with))
            {
                throw new Exception($"Invalid Concept id {withId}");
            }

            int childId = this.ReadSiav1_LsbInt32(stream);
            if (childId == -1)
            {
                childId = 0;
            }
            else
            {
                childId += 2;
            }
            Node child;
            if (!Nodes.TryGetValue(childId, out child))
            {
                throw new Exception($"Invalid Concept id {childId}");
            }
            // A version 1 link whose with is the child itself is stored with the empty-content
            // node as its with.
            if (with == child)
            {
                with = emptyString;
            }

            parent.AddChild(with, child);
        }

        /// <summary>
        /// The header is the 12-byte text "Sia Network." followed by a version int, and only
        /// version 3 is accepted.
        /// </summary>
        void ReadSiav1_Header(Stream stream)
        {
            var pre = new byte[SIAV1_FILE_TYPE.Length];
            if (stream.Read(pre, 0, SIAV1_FILE_TYPE.Length) != SIAV1_FILE_TYPE.Length)
            {
                throw new Exception($"Could not read {SIAV1_FILE_TYPE.Length} bytes for header");
            }
            var decoder = Encoding.UTF8.GetDecoder();
            // Sized for the 12 characters of SIAV1_FILE_TYPE, so one decoded byte per character is
            // expected.
            var preA = new char[12];
            var check = decoder.GetChars(pre, 0, SIAV1_FILE_TYPE.Length, preA, 0, true);
            if (check != SIAV1_FILE_TYPE.Length)
            {
                throw new Exception($"Could not decode {SIAV1_FILE_TYPE.Length} chars, decoded {check}");
            }
            string preS = new string(preA);

            if (preS != SIAV1_FILE_TYPE)
            {
                throw new Exception($"Invalid header \"{preS}\" expected \"{SIAV1_FILE_TYPE}\"");
            }
            int version = ReadSiav1_LsbInt32(stream);
            if (version != 3)
            {
                throw new Exception($"Invalid version {version} in header, must be 3");
            }

        }

        /// <summary>
        /// The blank document is embedded in the assembly, and the caller is responsible for
        /// disposing the returned stream.
        /// </summary>
        public static Stream GetBlankFileStream()
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            Stream stream = asm.GetManifestResourceStream("Sia.Embedded.blank.sia");
            if (stream == null)
            {
                throw new Exception("Can not open internal resource steam for blank sia document");
            }
            return stream;
        }

        /// <summary>
        /// Loads the embedded blank document with an empty name, so HasFilename is false until
        /// SaveAs is called.
        /// </summary>
        public static Network NewNetwork()
        {
            using (var sr = GetBlankFileStream())
            {
                return new Network(sr, "");
            }
        }

        /// <summary>
        /// Checks that every id lies in [0, NextId), then has each node check its own links.
        /// </summary>
        public void CheckState()
        {
            foreach (var node in Nodes.Values)
            {
                if (node.Id < 0)
                {
                    throw new LogicException($"Invalid node id {node.Id}, is negative");
                }
                if (node.Id >= NextId)
                {
                    throw new LogicException($"Invalid node id {node.Id}, greater than NextId {NextId}");
                }
                node.CheckState();
            }
        }

        public void Save()
        {
            if (Filename == "")
            {
                throw new LogicException("Can not save Network as no Filename provided");
            }
            Save(Filename);
        }

        /// <summary>
        /// Writes to filename + ".tmp" first, then replaces the target. If Write throws, the
        /// existing file is left untouched and only the temp file is affected.
        /// </summary>
        public void Save(string filename)
        {
            string tempFilename = filename + ".tmp";
            using (var stream = new FileStream(tempFilename, FileMode.Create))
            {
                Write(stream);
            }
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            File.Move(tempFilename, filename);
        }

        /// <summary>
        /// The name is taken on only after Save returns without throwing.
        /// </summary>
        public void SaveAs(string filename)
        {
            Save(filename);
            this.Filename = filename;
        }

        /// <summary>
        /// The output is an HTML page whose script begins with "var data = " and the JSON object,
        /// and ReadSia2 looks for exactly that prefix. Disposing the StreamWriter also closes the
        /// stream passed in.
        /// </summary>
        public void Write(Stream stream)
        {
            using (var sw = new StreamWriter(stream))
            {
                sw.Write(@"<html>
<head>
<meta charset='UTF-8'>
<script>
var data = ");
                using (var writer = new JsonTextWriter(sw))
                {
                    // EscapeHtml escapes characters such as < and > inside JSON strings, so node
                    // content cannot end the surrounding script element.
                    writer.StringEscapeHandling = StringEscapeHandling.EscapeHtml;
                    writer.WriteStartObject();
                    writer.WritePropertyName("file");
                    writer.WriteValue(FILE_TYPE);
                    writer.WritePropertyName("version");
                    writer.WriteValue(CURRENT_VERSION);

                    writer.WritePropertyName("nodes");
                    writer.WriteStartArray();
                    foreach (var node in Nodes.Values)
                    {
                        writer.WriteStartArray();
                        writer.WriteValue(node.Id);
                        writer.WriteValue(node.Content);
                        writer.WriteEndArray();
                    }
                    writer.WriteEndArray();

                    writer.WritePropertyName("triples");
                    writer.WriteStartArray();
                    // Each node writes its own child triples, so the triples array is grouped by
                    // parent in dictionary order.
                    foreach (var node in Nodes.Values)
                    {
                        node.Write(writer);
                    }
                    writer.WriteEndArray();

                    writer.WriteEndObject();


                    // The script lists every node with links to its children, and shows only the
                    // child when the with node's content is empty. The <QUOTE> marker is replaced
                    // by a double quote in the emitted script.
                    sw.Write(@"
function escape(str) {
    return str.replace(/&/g, '&amp;').replace(/>/g, '&gt;').replace(/</g, '&lt;').replace(/<QUOTE>/g, '&quot;')
}

var nodes = {}
data['nodes'].forEach(function(node) {
    id = node[0]
    content = node[1]
    nodes[id] = content
})

document.writeln('<a href=#' + 0 + '>root</a><br>')

document.writeln('<ul>')
data['nodes'].forEach(function(node) {
    id = node[0]
    content = node[1]
    document.writeln('<li><a name=' + id + '>' + escape(content) + '</a>')
    document.writeln('<ul>')
    data['triples'].forEach(function(triple) {
        parentId = triple[0]
        withId = triple[1]
        childId = triple[2]
	childIndex = triple[3]
	if (parentId == id) {
	    if (nodes[withId] == '') {
		document.writeln('<a href=#' + childId + '>' + escape(nodes[childId]) + '</a><br>')
            } else {
		document.writeln('<a href=#' + withId + '>' + escape(nodes[withId]) + '</a> → <a href=#' + childId + '>' + escape(nodes[childId]) + '</a><br>')
            }
	}
    })
    document.writeln('</ul>')
    document.writeln('</li>')
})
document.writeln('</ul>')

</script>
</head>
<body>
</body>
</html>
".Replace("<QUOTE>", "\""));

                }
            }
        }

        /// <summary>
        /// ToArray still works after Write has closed the MemoryStream.
        /// </summary>
        public byte[] SaveToBytes()
        {
            MemoryStream memStream = new MemoryStream();
            this.Write(memStream);
            return memStream.ToArray();
        }

        /// <summary>
        /// Write closes tempStream, so its bytes are copied into a fresh, open MemoryStream
        /// positioned at 0 that the caller can read.
        /// </summary>
        public Stream WriteToStream()
        {
            MemoryStream tempStream = new MemoryStream();

            this.Write(tempStream);

            return new MemoryStream(tempStream.ToArray());
        }

        /// <summary>
        /// True only when the current output is byte-for-byte identical to the embedded blank
        /// document.
        /// </summary>
        public bool IsNewUnchanged()
        {
            using (var blankStream = GetBlankFileStream())
            {
                Stream newStream = this.WriteToStream();
                return FileUtil.AreStreamsSame(blankStream, newStream);
            }
        }

        /// <summary>
        /// An unnamed network counts as changed once it differs from the blank document, and a
        /// named one counts as changed if its file is missing. Otherwise the freshly written bytes
        /// are compared with the file on disk.
        /// </summary>
        public bool HasChanged()
        {
            if (!this.HasFilename)
            {
                return !IsNewUnchanged();
            }

            if (!File.Exists(this.Filename))
            {
                return true;
            }

            using (Stream oldStream = new FileStream(this.Filename, FileMode.Open))
            {
                Stream newStream = this.WriteToStream();
                return !FileUtil.AreStreamsSame(oldStream, newStream);
            }
        }

        Node GetNodeById(int id)
        {
            Node node;
            if (!Nodes.TryGetValue(id, out node))
            {
                throw new Exception($"No such node, id = {id}");
            }
            return node;
        }

        /// <summary>
        /// Collects the with node of every child triple in the network, with each node appearing
        /// only once.
        /// </summary>
        public IEnumerable<Node> GetWithNodes()
        {
            var withNodes = new HashSet<Node>();
            foreach (var n in Nodes.Values)
            {
                n.ForEachChild(triple => { withNodes.Add(triple.With); return true; });
            }
            return withNodes.AsEnumerable();
        }

        /// <summary>
        /// Like GetWithNodes, but with one entry per triple, so a with node used three times
        /// appears three times.
        /// </summary>
        public IEnumerable<Node> GetAllWithNodes()
        {
            var withNodes = new List<Node>();
            foreach (var n in Nodes.Values)
            {
                n.ForEachChild(triple => { withNodes.Add(triple.With); return true; });
            }
            return withNodes;
        }

        /// <summary>
        /// Callback run before a node is removed, both by DetachNode and by GarbageCollect.
        /// </summary>
        public delegate void RemovingNodeFunc(Node node);

        public RemovingNodeFunc RemovingNode;

        /// <summary>
        /// The callback sees the node while it is still in Nodes. The node is then dropped from the
        /// dictionary, and every remaining node is asked to detach its links to it.
        /// </summary>
        public void DetachNode(Node node)
        {
            if (this.RemovingNode != null)
            {
                this.RemovingNode(node);
            }

            Nodes.Remove(node.Id);
            foreach (var n in Nodes.Values)
            {
                n.DetachNode(node);
            }
            CheckState();
        }

        /// <summary>
        /// Exact, case-sensitive match on Content, and all matching nodes are returned.
        /// </summary>
        public NodesSet FindNodes(string text)
        {
            return new NodesSet(this.Nodes.Values.Where(n => n.Content == text));
        }

        /// <summary>
        /// Gives the first exact match in dictionary enumeration order, or null and false when
        /// nothing matches.
        /// </summary>
        public bool TryFindNode(out Node node, string text)
        {
            var nodes = this.Nodes.Values.Where(n => n.Content == text);
            if (nodes.IsEmpty())
            {
                node = null;
                return false;
            }

            node = nodes.First();
            return true;
        }

        /// <summary>
        /// Returns the parents of any node in childNodes whose linking triple has a with in
        /// withNodes. For example, with {a} and children {x} it finds every p that has a triple (p,
        /// a, x).
        /// </summary>
        public NodesSet FindParents(NodesSet withNodes, NodesSet childNodes)
        {
            NodesSet matching = new NodesSet();
            foreach (var node in this.Nodes.Values)
            {
                if (childNodes.Contains(node))
                {
                    node.ForEachParent(triple =>
                    {
                        if (withNodes.Contains(triple.With))
                        {
                            matching.Add(triple.Parent);
                        }
                        return true;
                    });
                }
            }
            return matching;
        }

        public bool HasNode(int id)
        {
            return Nodes.ContainsKey(id);
        }

        /// <summary>
        /// Sorts by content and keeps one node per distinct content. The first node in each run is
        /// kept unless selected appears later in that run, in which case selected takes its place.
        /// For contents a, a (selected), b the result is [a (selected), b].
        /// </summary>
        public static List<Node> UniqueNodes(Node selected, IEnumerable<Node> inNodes)
        {
            List<Node> outNodes = new List<Node>();
            Node prev = null;
            foreach (var node in inNodes.OrderBy(n => n.Content))
            {
                bool merged = false;
                if (prev != null && prev.Content == node.Content)
                {
                    merged = true;
                }
                else
                {
                    outNodes.Add(node);
                }
                if (merged && selected != null && selected == node)
                {
                    outNodes[outNodes.Count - 1] = node;
                }
                prev = node;
            }
            return outNodes;
        }

        /// <summary>
        /// Marks nodes reachable from Root by following child links level by level, and also keeps
        /// every with node met along the way without following that node's own children. Every
        /// other node has its links removed and is then deleted.
        /// </summary>
        public void GarbageCollect()
        {
            HashSet<Node> keep = new HashSet<Node>();
            HashSet<Node> keepWith = new HashSet<Node>();

            List<Node> work = new List<Node>();
            work.Add(Root);
            List<Node> next = new List<Node>();

            while (!work.IsEmpty())
            {
                // Nodes are marked when their level is processed, so a child already kept is not
                // queued again, and next skips duplicates within one level.
                keep.AddRange(work);
                foreach (var node in work)
                {
                    node.ForEachChild(triple =>
                    {
                        if (!keep.Contains(triple.With))
                        {
                            keepWith.Add(triple.With);
                        }
                        if (!keep.Contains(triple.Child))
                        {
                            if (!next.Contains<Node>(triple.Child))
                            {
                                next.Add(triple.Child);
                            }
                        }
                        return true;
                    });
                }
                work.Clear();
                work.AddRange(next);
                next.Clear();
            }
            // With nodes are added only after the walk, so they never extend it.
            foreach (var n in keepWith)
            {
                keep.Add(n);
            }
            // Ids are gathered first and removed afterwards, because Nodes cannot be changed while
            // its keys are being enumerated.
            HashSet<int> remove = new HashSet<int>();
            foreach (var id in this.Nodes.Keys)
            {
                var node = this.Nodes[id];
                if (!keep.Contains(node))
                {
                    node.ForEachChild(triple =>
                    {
                        node.RemoveChild(triple);
                        return true;
                    });
                    node.ForEachParent(triple =>
                    {
                        node.RemoveParent(triple);
                        return true;
                    });
                    remove.Add(id);
                }
            }
            foreach (var id in remove)
            {
                // The callback receives each node while it is still in Nodes.
                if (this.RemovingNode != null)
                {
                    this.RemovingNode(this.Nodes[id]);
                }
                this.Nodes.Remove(id);
            }
        }

        /// <summary>
        /// Written into every version 2 file and required to match when reading.
        /// </summary>
        private const string FILE_TYPE = "Sia Document";
        private const string SIAV1_FILE_TYPE = "Sia Network.";
        /// <summary>
        /// Written by Write. ReadSia2 rejects only versions greater than this.
        /// </summary>
        private const int CURRENT_VERSION = 5;

        /// <summary>
        /// Chunk tags of the binary version 1 format. Header is -1, so its first byte on disk is
        /// 255, which Read uses to recognise the format.
        /// </summary>
        enum Siav1ChunkType : int
        {
            End = 0,
            Concept = 1,
            ChildLink = 2,
            ParentLink = 3,
            ParentLinkRef = 4,
            Header = -1
        }
    }
}
