/*
 * Appends serialized FtmSyncLog entries to one XML file under a SyncLog root element that carries
 * the running assembly's version. The first InitialiseWriting call creates the file and writer.
 * Each call writes one entry and flushes, and the file lacks its closing tags until CloseWriting
 * writes them and disposes the stream. After that, the next call recreates the file from scratch.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using FTM.Shared;

namespace FTM.Sync.Shared
{
    internal class SyncLogWriter
    {
        private Stream                     _fileStream;
        private DataContractSerializer     _dataContractSerializer;
        private XmlDictionaryWriter        _xmlDictionartyWriter;

        public bool HasFileStream { get { return _fileStream != null; } }

        /// <summary>
        /// If the file cannot be created, the error is swallowed and the entry is dropped; the
        /// stream stays null, so the next call tries again.
        /// </summary>
        public void InitialiseWriting(FtmSyncLog logEntry, string fileLocation)
        {
            if (_fileStream == null)
            {
                try
                {
                    // FileMode.Create truncates any existing file, and FileShare.Read lets the
                    // file be read, for example for zipping, while it is still open.
                    _fileStream = new FileStream(fileLocation, FileMode.Create, FileAccess.Write, FileShare.Read);
                }
                catch (IOException)
                {
                }
                catch (Exception)
                {
                }

                if (_fileStream == null)
                    return;

                _fileStream = Stream.Synchronized(_fileStream);
                // The serializer is fixed to the runtime type of the first entry written.
                _dataContractSerializer = new DataContractSerializer(logEntry.GetType());
                _xmlDictionartyWriter = XmlDictionaryWriter.CreateTextWriter(_fileStream);
                _xmlDictionartyWriter.WriteStartDocument(true);
                _xmlDictionartyWriter.WriteStartElement("SyncLog");
                _xmlDictionartyWriter.WriteAttributeString("appVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }

            _dataContractSerializer.WriteStartObject(_xmlDictionartyWriter, logEntry);
            _dataContractSerializer.WriteObjectContent(_xmlDictionartyWriter, logEntry);
            _dataContractSerializer.WriteEndObject(_xmlDictionartyWriter);
            // Both flushes put the entry on disk, so a copy of the file taken right after this
            // call contains it.
            _xmlDictionartyWriter.Flush();
            _fileStream.Flush();
        }

        public void CloseWriting()
        {
            if (_fileStream != null)
            {
                // The end tags are written before the stream is disposed, which completes the
                // document; clearing the field lets a later call start a new file.
                using (_fileStream)
                {
                    _xmlDictionartyWriter.WriteEndElement();
                    _xmlDictionartyWriter.WriteEndDocument();
                    _xmlDictionartyWriter.Flush();
                    _fileStream.Flush();
                }
                _fileStream = null;
            }
        }
    }
}
