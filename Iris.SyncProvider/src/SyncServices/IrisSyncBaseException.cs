using System;

namespace Iris.SyncProvider.SyncServices
{
    /// <summary>
    /// Classe base para exceptions da syncronização dos dados
    /// </summary>
    public class IrisSyncBaseException : Exception
    {
        /// <summary>
        /// Common base so callers can catch every sync failure with one handler; it only carries a
        /// message.
        /// </summary>
        public IrisSyncBaseException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception utilizada para informar que a sincronização teve o processamento interrompido
    /// </summary>
    public class IrisSyncCancelled : IrisSyncBaseException
    {
        /// <summary>
        /// Thrown when a sync is stopped before it finishes processing.
        /// </summary>
        public IrisSyncCancelled(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception utilizada para informar que o arquivo de bando de dados do dispositivo não existe na pasta de origem
    /// </summary>
    public class IrisDatabaseNotFoundException : IrisSyncBaseException
    {
        /// <summary>
        /// Thrown when the device database file is missing from the source folder.
        /// </summary>
        public IrisDatabaseNotFoundException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception utilizada para informar que a pasta DEVICEPROGRAM não existe no caminho informado.
    /// </summary>
    public class IrisDeviceProgramFolderNotFoundException : IrisSyncBaseException
    {
        /// <summary>
        /// Thrown when the DEVICEPROGRAM folder is missing under the given path.
        /// </summary>
        public IrisDeviceProgramFolderNotFoundException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception utilizada para informar que a caixa de entrada não foi gravada.
    /// </summary>
    public class IrisInboxNotCommitedException : IrisSyncBaseException
    {
        /// <summary>
        /// Thrown when the inbox was not saved.
        /// </summary>
        public IrisInboxNotCommitedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception utilizada para informar que estão sendo tentado a enviar caixas de iferentes da atual caixa de entrada.
    /// </summary>
    public class IrisInboxDifferentCollectionException : IrisSyncBaseException
    {
        /// <summary>
        /// Thrown when boxes other than those of the current inbox are being sent.
        /// </summary>
        public IrisInboxDifferentCollectionException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception utilizada para informar erros relacionados a syncronização. Deverá ser utilizada para tratar erros de hardware e uma vez que na versão do .NET Compact Framework as exceptions não possuem StackTrace.
    /// </summary>
    public class IrisSyncException : IrisSyncBaseException
    {
        /// <summary>
        /// Estado em que ocorreu o erro
        /// </summary>
        public IrisSyncState SyncState { get; set; }

        /// <summary>
        /// The state is kept alongside the message so a handler can tell at which step the sync
        /// failed, since there may be no stack trace.
        /// </summary>
        public IrisSyncException(IrisSyncState state, string message)
            : base(message)
        {
            SyncState = state;
        }
    }
}
