namespace ZallaNix.MCP
{
    /// <summary>
    /// The JSON-RPC error codes the tools report. The tools read them under several class names;
    /// each of those derives from this class, so every code is declared once.
    /// </summary>
    internal class McpErrorCodes
    {
        public const int InvalidParams = -32602, INVALID_PARAMS = InvalidParams, ERR_INVALID_PARAMS = InvalidParams,
            // A lookup failed: the id names nothing, or an element of the wrong kind.
            NotFound = -32002, ElementNotFound = NotFound, ResourceNotFound = NotFound, ViewNotFound = NotFound,
            PhaseNotFound = NotFound, InvalidElementType = NotFound,
            // The model's state refuses the request; error.data.kind says why.
            StateConflict = -32003, InvalidState = StateConflict, DocumentConstraintViolated = StateConflict,
            PreconditionFailed = StateConflict, QuantityUnsatisfiable = StateConflict,
            // A parameter the product computes or owns.
            ParameterInvalidElementType = -32010,
            ServerError = -32000, InternalRevitError = ServerError, ElementOperationFailed = ServerError,
            InternalError = -32603;
    }

    internal class McpErrors : McpErrorCodes { }
    internal class McpErrorCode : McpErrorCodes { }
    internal class McpError : McpErrorCodes { }
    internal class ErrorCodes : McpErrorCodes { }
    internal class McpCodes : McpErrorCodes { }
    internal class JsonRpc : McpErrorCodes { }
    internal class JsonRpcCodes : McpErrorCodes { }
    internal class JsonRpcError : McpErrorCodes { }
    internal class McpJsonRpc : McpErrorCodes { }
}
