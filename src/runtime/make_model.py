#!/usr/bin/env python3
# Writes model_q4f16.onnx, the stand-in for AIFace's Depth Anything model (whose weights cannot be had here):
# one ReduceMean over the colour channels, float input [1,3,h,w] -> float output [1,h,w]. Protobuf by hand.
import os


def varint(n):
    out = bytearray()
    while True:
        b = n & 0x7F
        n >>= 7
        out.append(b | (0x80 if n else 0))
        if not n:
            return bytes(out)


def field(number, value):
    if isinstance(value, int):
        return varint(number << 3) + varint(value)
    data = value.encode() if isinstance(value, str) else value
    return varint(number << 3 | 2) + varint(len(data)) + data


def tensor(name, dims):
    shape = b"".join(field(1, field(1, d) if isinstance(d, int) else field(2, d)) for d in dims)
    return field(1, name) + field(2, field(1, field(1, 1) + field(2, shape)))


node = (field(1, "input") + field(2, "depth") + field(3, "channel_mean") + field(4, "ReduceMean")
        + field(5, field(1, "axes") + field(8, 1) + field(20, 7))
        + field(5, field(1, "keepdims") + field(3, 0) + field(20, 2)))
graph = field(1, node) + field(2, "depth") + field(11, tensor("input", [1, 3, "h", "w"])) + field(12, tensor("depth", [1, "h", "w"]))
model = field(1, 7) + field(2, "cncpath") + field(7, graph) + field(8, field(1, "") + field(2, 13))
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "model_q4f16.onnx"), "wb") as f:
    f.write(model)
