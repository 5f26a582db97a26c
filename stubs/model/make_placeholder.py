#!/usr/bin/python3
"""Stand-in for the trained detector weights (not available): writes a blank ONNX model with the
detector's input and output (images float32[1,3,640,640] -> output0 float32[1,300,6], rows
x1,y1,x2,y2,score,class in input pixels) whose every row scores 0, so it finds nothing. Then seals it
with the app's own ModelCipher.Encrypt (seal/) into Yolo26n_21class_640.onnx.enc beside this file,
which the app build copies to models/. Needs Debian's python3-onnx and the .NET SDK.

    /usr/bin/python3 stubs/model/make_placeholder.py
"""
import os, subprocess, tempfile
import onnx
from onnx import TensorProto, helper

here = os.path.dirname(os.path.abspath(__file__))

images = helper.make_tensor_value_info("images", TensorProto.FLOAT, [1, 3, 640, 640])
output = helper.make_tensor_value_info("output0", TensorProto.FLOAT, [1, 300, 6])
# Reads the image (its max, times 0) so the run goes through the input, then spreads that zero over
# the 300 rows: every score is 0, under any threshold.
nodes = [
    helper.make_node("ReduceMax", ["images"], ["peak"], keepdims=0),
    helper.make_node("Mul", ["peak", "zero"], ["nothing"]),
    helper.make_node("Expand", ["nothing", "shape"], ["output0"]),
]
inits = [
    helper.make_tensor("zero", TensorProto.FLOAT, [], [0.0]),
    helper.make_tensor("shape", TensorProto.INT64, [3], [1, 300, 6]),
]
graph = helper.make_graph(nodes, "placeholder", [images], [output], inits)
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="torderio-placeholder")
model.ir_version = 8
onnx.checker.check_model(model, full_check=True)

with tempfile.TemporaryDirectory() as tmp:
    plain = os.path.join(tmp, "placeholder.onnx")
    onnx.save(model, plain)
    subprocess.run(["dotnet", "run", "--project", os.path.join(here, "seal"), "--",
                    plain, os.path.join(here, "Yolo26n_21class_640.onnx.enc")], check=True)
